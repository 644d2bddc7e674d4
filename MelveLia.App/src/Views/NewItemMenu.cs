using MelveLia.App.Vault;
using MelveLia.App.Views.Controls;
using MelveLia.Crypto;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace MelveLia.App.Views;

/// <summary>
/// The menu behind the new-item button: every kind an item can be made as, on top, and generating
/// a password below.
/// </summary>
internal static class NewItemMenu
{
    /// <summary>
    /// Public so other code can find this row by its text.
    /// </summary>
    public const string GenerateLabel = "Generate password";

    /// <summary>
    /// Lets MainWindow intercept the new-item requests that need full-frame navigation
    /// (e.g. the passkey wizard, which covers the whole window). Null means the default
    /// document flow applies.
    /// </summary>
    internal static Func<string, Task>? Handler { get; set; }

    /// <summary>
    /// The menu itself, as a flyout opening at <paramref name="placement"/>.
    /// </summary>
    public static Flyout Build(FlyoutPlacementMode placement)
    {
        // Every kind in ItemKinds.All gets a row, and each row's action carries its own kind's id.
        var kinds = from kind in ItemKinds.All
                    let kindId = kind.Id
                    select new MenuCommand(
                        ItemKindView.Icon(kind.Id), kind.Name,
                        () =>
                        {
                            // Handler is read at click time, not build time, so one set after the
                            // menu was built still applies.
                            if (Handler is { } h)
                            {
                                // Not awaited: the menu does not wait for the handler's navigation
                                // to finish.
                                _ = h(kindId);
                            }
                            else
                            {
                                App.Current.Vault.OpenNew(kindId);
                            }
                        })
                    {
                        // Only the label is set here. The shortcut itself is not bound in this
                        // code.
                        Trailing = kind.Id == "login" ? "Ctrl+N" : null,
                    };

        var generate = new MenuCommand(
            "Generate", GenerateLabel,
            () => App.Current.Vault.OpenGenerator())
        {
            AutomationId = "GeneratePasswordItem",
        };

        // The kinds form one group and generating a password forms the next, in that order.
        var menu = new GroupedMenu().Group(kinds).Group(generate);

        return menu.Build(placement);
    }
}
