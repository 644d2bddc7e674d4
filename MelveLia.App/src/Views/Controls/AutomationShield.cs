using System.Collections.Generic;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.App.Views.Controls;

// An overlay that UI Automation sees as a single text element. Its peer reports
// no children, so a tree walk never goes into the glyphs it holds.
internal sealed class AutomationShield : Grid
{
    /// <summary>
    /// Replaces the Grid's usual peer, so the glyphs inside are hidden from automation and only the
    /// shield's own name and type are exposed.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new NoChildrenPeer(this);

    private sealed class NoChildrenPeer : FrameworkElementAutomationPeer
    {
        public NoChildrenPeer(AutomationShield owner) : base(owner) { }
        protected override IList<AutomationPeer> GetChildrenCore() => [];
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
    }
}
