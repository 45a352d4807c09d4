/*
 * A WPF text box with a suggestion popup, built from a TextBox and a ListBox in a Popup, with a
 * default template created in code. Each keystroke in the editor asks Provider for suggestions to
 * the current text and shows them. Up and Down move the highlight with wrap-around, Enter or a
 * mouse click commits the item, and Escape or focus leaving the control closes the list. Commit
 * writes SelectedItem and Text, and raises m_isSettingText so the resulting TextChanged does not
 * reopen the list. Handlers are attached in OnApplyTemplate, so a template without the named parts
 * gives a box without suggestions.
 */
namespace WelreNex.MikroKasa.Components.AutoCompleteTextBox {
    using System.Collections;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Input;

    /// <summary>
    /// Textové pole s našeptávačem: při psaní nabídne položky od <see cref="Provider"/>,
    /// vybraná položka se zapíše do <see cref="SelectedItem"/> a její text (<see cref="DisplayMember"/>) do <see cref="Text"/>.
    /// Vnitřní TextBox je část šablony PART_Editor.
    /// </summary>
    [TemplatePart(Name = PART_EDITOR, Type = typeof(TextBox))]
    [TemplatePart(Name = PART_POPUP, Type = typeof(Popup))]
    [TemplatePart(Name = PART_SELECTOR, Type = typeof(ListBox))]
    public class AutoCompleteTextBox : Control {
        /// <summary>
        /// OnApplyTemplate looks up parts by these names, so a custom template has to use them.
        /// </summary>
        public const string PART_EDITOR = "PART_Editor";
        public const string PART_POPUP = "PART_Popup";
        public const string PART_SELECTOR = "PART_Selector";

        /// <summary>
        /// With the LostFocus trigger the bound source normally updates only when focus leaves.
        /// Commit pushes the value at once.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(AutoCompleteTextBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault) {
                DefaultUpdateSourceTrigger = UpdateSourceTrigger.LostFocus
            });

        public static readonly DependencyProperty ProviderProperty = DependencyProperty.Register(
            nameof(Provider), typeof(ISuggestionProvider), typeof(AutoCompleteTextBox));

        /// <summary>
        /// In the default template this is bound two-way to the popup's IsOpen.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register(
            nameof(IsDropDownOpen), typeof(bool), typeof(AutoCompleteTextBox),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            nameof(SelectedItem), typeof(object), typeof(AutoCompleteTextBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty DisplayMemberProperty = DependencyProperty.Register(
            nameof(DisplayMember), typeof(string), typeof(AutoCompleteTextBox), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Null until a template with the parts is applied; every use checks it, except the
        /// editor's own TextChanged handler.
        /// </summary>
        private TextBox m_editor;
        private ListBox m_selector;
        /// <summary>
        /// True only while Commit assigns Text.
        /// </summary>
        private bool m_isSettingText;

        static AutoCompleteTextBox() {
            TemplateProperty.OverrideMetadata(typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(CreateDefaultTemplate()));
            // Tab goes straight to the inner editor.
            IsTabStopProperty.OverrideMetadata(typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(false));
        }

        public string Text {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public ISuggestionProvider Provider {
            get { return (ISuggestionProvider)GetValue(ProviderProperty); }
            set { SetValue(ProviderProperty, value); }
        }

        public bool IsDropDownOpen {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }

        public object SelectedItem {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        /// <summary>Cesta k vlastnosti položky, jejíž text se zobrazí v seznamu a zapíše do pole.</summary>
        public string DisplayMember {
            get { return (string)GetValue(DisplayMemberProperty); }
            set { SetValue(DisplayMemberProperty, value); }
        }

        /// <summary>
        /// Handlers are detached from the previous parts before the new parts are attached, so
        /// re-templating leaves no handlers on old parts and no double subscriptions.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            if (m_editor != null) {
                m_editor.TextChanged -= OnEditorTextChanged;
                m_editor.PreviewKeyDown -= OnEditorPreviewKeyDown;
            }
            if (m_selector != null) {
                m_selector.PreviewMouseLeftButtonUp -= OnSelectorMouseUp;
            }
            m_editor = GetTemplateChild(PART_EDITOR) as TextBox;
            m_selector = GetTemplateChild(PART_SELECTOR) as ListBox;
            if (m_editor != null) {
                m_editor.TextChanged += OnEditorTextChanged;
                m_editor.PreviewKeyDown += OnEditorPreviewKeyDown;
            }
            if (m_selector != null) {
                m_selector.PreviewMouseLeftButtonUp += OnSelectorMouseUp;
            }
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) {
            base.OnGotKeyboardFocus(e);
            // Focus given to the control itself (e.g. Focus()) moves on to the editor.
            if (e.NewFocus == this && m_editor != null) {
                m_editor.Focus();
                // Selecting all lets typing replace the whole value.
                m_editor.SelectAll();
            }
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e) {
            base.OnIsKeyboardFocusWithinChanged(e);
            // The popup has StaysOpen set, so it closes here once keyboard focus leaves the
            // control and everything inside it.
            if (!(bool)e.NewValue) {
                IsDropDownOpen = false;
            }
        }

        private void OnEditorTextChanged(object sender, TextChangedEventArgs e) {
            // Text set by Commit, or by a binding while the user is not typing in the editor, must
            // not open suggestions.
            if (m_isSettingText || !m_editor.IsKeyboardFocusWithin) {
                return;
            }
            ISuggestionProvider provider = Provider;
            if (provider == null || !provider.HasData || m_selector == null) {
                IsDropDownOpen = false;
                return;
            }
            // The suggestions are copied to a list so they can be counted. The index is reset to
            // -1 so that Enter commits only after an arrow key has highlighted an item.
            IList suggestions = provider.GetSuggestions(m_editor.Text).Cast<object>().ToList();
            m_selector.ItemsSource = suggestions;
            m_selector.SelectedIndex = -1;
            IsDropDownOpen = suggestions.Count > 0;
        }

        private void OnEditorPreviewKeyDown(object sender, KeyEventArgs e) {
            if (!IsDropDownOpen || m_selector == null) {
                return;
            }
            switch (e.Key) {
                case Key.Down:
                    // With 3 items, Down goes -1→0, 0→1 and 2→0. Up goes from -1 or 0 to 2.
                    // Handled keeps the caret in the editor from moving.
                    m_selector.SelectedIndex = (m_selector.SelectedIndex + 1) % m_selector.Items.Count;
                    m_selector.ScrollIntoView(m_selector.SelectedItem);
                    e.Handled = true;
                    break;
                case Key.Up:
                    m_selector.SelectedIndex = m_selector.SelectedIndex <= 0 ? m_selector.Items.Count - 1 : m_selector.SelectedIndex - 1;
                    m_selector.ScrollIntoView(m_selector.SelectedItem);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    // Without a highlighted suggestion Enter keeps its usual meaning.
                    if (m_selector.SelectedItem != null) {
                        Commit(m_selector.SelectedItem);
                        e.Handled = true;
                    }
                    break;
                case Key.Escape:
                    IsDropDownOpen = false;
                    e.Handled = true;
                    break;
            }
        }

        private void OnSelectorMouseUp(object sender, MouseButtonEventArgs e) {
            // Clicks on the scrollbar or on empty space have no containing ListBoxItem and commit
            // nothing. The item is taken from the container's DataContext. Focus then goes back to
            // the editor.
            if (ItemsControl.ContainerFromElement(m_selector, e.OriginalSource as DependencyObject) is ListBoxItem item) {
                Commit(item.DataContext);
                m_editor?.Focus();
            }
        }

        private void Commit(object item) {
            // Without a DisplayMember the item's ToString is used. Otherwise the DisplayMember
            // path is evaluated against the item. A null result becomes an empty text.
            IsDropDownOpen = false;
            SelectedItem = item;
            string text = string.IsNullOrEmpty(DisplayMember)
                ? item?.ToString()
                : new BindingEvaluator(new Binding(DisplayMember)).Evaluate(item);
            // Setting Text updates the editor through its binding, which raises TextChanged. The
            // flag stops that from reopening the list, and finally clears it even if the
            // assignment throws.
            m_isSettingText = true;
            try {
                Text = text ?? string.Empty;
            }
            finally {
                m_isSettingText = false;
            }
            // Pushes the committed text to the bound source right away instead of waiting for
            // LostFocus.
            GetBindingExpression(TextProperty)?.UpdateSource();
            if (m_editor != null) {
                m_editor.CaretIndex = m_editor.Text.Length;
            }
        }

        /// <summary>
        /// The editor's binding updates Text on every keystroke. The popup opens below the control,
        /// is at least as wide as the control and holds a list up to 240 high. The list is not
        /// focusable, so keyboard focus stays in the editor while choosing.
        /// </summary>
        private static ControlTemplate CreateDefaultTemplate() {
            var editor = new FrameworkElementFactory(typeof(TextBox), PART_EDITOR);
            editor.SetBinding(TextBox.TextProperty, new Binding(nameof(Text)) {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

            var selector = new FrameworkElementFactory(typeof(ListBox), PART_SELECTOR);
            selector.SetBinding(ItemsControl.DisplayMemberPathProperty, new Binding(nameof(DisplayMember)) { RelativeSource = RelativeSource.TemplatedParent });
            selector.SetValue(FrameworkElement.MaxHeightProperty, 240d);
            selector.SetValue(UIElement.FocusableProperty, false);

            var popup = new FrameworkElementFactory(typeof(Popup), PART_POPUP);
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            popup.SetValue(Popup.StaysOpenProperty, true);
            popup.SetValue(Popup.AllowsTransparencyProperty, false);
            popup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(IsDropDownOpen)) {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay
            });
            popup.SetBinding(FrameworkElement.MinWidthProperty, new Binding(nameof(ActualWidth)) { RelativeSource = RelativeSource.TemplatedParent });
            popup.AppendChild(selector);

            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(editor);
            root.AppendChild(popup);
            return new ControlTemplate(typeof(AutoCompleteTextBox)) { VisualTree = root };
        }
    }
}
