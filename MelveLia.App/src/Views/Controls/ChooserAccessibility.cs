/*
 * Gives the Chooser an automation peer that acts as its button and also reports the chosen label
 * as a read-only value and opens the choice menu through the expand pattern.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;

namespace MelveLia.App.Views.Controls;

public sealed partial class Chooser
{
    // A read-only value pattern for the chosen label, and an expand pattern
    // that opens the menu.
    protected override AutomationPeer OnCreateAutomationPeer() => new ChooserPeer(this);

    private sealed partial class ChooserPeer(Chooser owner) : ButtonAutomationPeer(owner),
        IValueProvider, IExpandCollapseProvider
    {
        /// <summary>
        /// The peer implements both providers itself, so it returns itself for those two patterns
        /// and leaves the rest to the button peer.
        /// </summary>
        protected override object GetPatternCore(PatternInterface patternInterface) =>
            patternInterface is PatternInterface.Value or PatternInterface.ExpandCollapse
                ? this
                : base.GetPatternCore(patternInterface);

        public bool IsReadOnly => true;
        /// <summary>
        /// An empty string when nothing is chosen.
        /// </summary>
        public string Value => Chooser.LabelOf(owner.SelectedItem);
        public void SetValue(string value) => throw new InvalidOperationException("Choose from the list.");

        /// <summary>
        /// Always reports collapsed, even while the menu is showing.
        /// </summary>
        public ExpandCollapseState ExpandCollapseState => ExpandCollapseState.Collapsed;
        /// <summary>
        /// Open does nothing while there are no items or the chooser is disabled.
        /// </summary>
        public void Expand() => owner.Open();
        public void Collapse() { }
    }
}
