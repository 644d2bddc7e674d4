/*
 * Button subclasses whose automation peers present menu rows to assistive technology, either as
 * menu items or as radio buttons. ChoiceRow also exposes the selection-item pattern: it reports
 * IsChecked as the selected state, and selecting it clicks the button.
 */
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.App.Views.Controls;

internal sealed class MenuRow : Button
{
    protected override AutomationPeer OnCreateAutomationPeer() => new MenuRowPeer(this);

    private sealed class MenuRowPeer(MenuRow owner) : ButtonAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.MenuItem;

        protected override string GetClassNameCore() => "MenuItem";
    }
}

internal sealed class ChoiceRow : Button
{
    public bool IsChecked { get; init; }

    protected override AutomationPeer OnCreateAutomationPeer() => new ChoiceRowPeer(this);

    private sealed class ChoiceRowPeer(ChoiceRow owner)
        : ButtonAutomationPeer(owner), Microsoft.UI.Xaml.Automation.Provider.ISelectionItemProvider
    {
        private readonly ChoiceRow _owner = owner;

        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.RadioButton;

        protected override string GetClassNameCore() => "RadioButton";

        protected override object? GetPatternCore(PatternInterface patternInterface)
            => patternInterface == PatternInterface.SelectionItem ? this : base.GetPatternCore(patternInterface);

        /// <summary>
        /// Fixed at construction, so it reflects the checked state the row was built with.
        /// </summary>
        public bool IsSelected => _owner.IsChecked;

        public Microsoft.UI.Xaml.Automation.Provider.IRawElementProviderSimple SelectionContainer => null!;

        /// <summary>
        /// Both selection calls invoke the button, which for GroupedMenu rows hides the menu and
        /// runs the command.
        /// </summary>
        public void Select() => Invoke();

        public void AddToSelection() => Invoke();

        public void RemoveFromSelection()
        {
        }
    }
}
