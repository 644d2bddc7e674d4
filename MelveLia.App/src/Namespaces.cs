// Namespaces that files import (SettingsView.xaml.cs:2, SettingsPanesTypes.cs:1) before anything is declared in them.
namespace MelveLia.App.Notifications
{
}

namespace MelveLia.App.Services
{
}
