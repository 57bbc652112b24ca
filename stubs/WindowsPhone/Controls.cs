// Stand-in for the Windows Phone 8.1 SDK: the XAML controls, data, input, media and animation
// types that the app's code and XAML use, and the dispatcher.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using WindowsPhone;

namespace Windows.UI.Core
{
    /// <summary>
    /// Only Normal here; the platform's enum also has Idle, Low and High.
    /// </summary>
    public enum CoreDispatcherPriority
    {
        Normal
    }

    public delegate void DispatchedHandler();

    public class CoreDispatcher
    {
        internal static readonly CoreDispatcher Current = new CoreDispatcher();

        /// <summary>
        /// The priority argument is ignored in this stub; the platform's dispatcher orders queued
        /// work by priority.
        /// </summary>
        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            var done = new TaskCompletionSource<bool>();
            TextPhone.Post(() =>
            {
                agileCallback();
                done.SetResult(true);
            });
            return AsyncInfo.From((Task)done.Task);
        }
    }
}

namespace Windows.UI.Xaml.Input
{
    public class KeyRoutedEventArgs : RoutedEventArgs
    {
        internal KeyRoutedEventArgs(VirtualKey key)
        {
            Key = key;
        }

        public VirtualKey Key { get; private set; }
    }

    public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);
}

namespace Windows.UI.Xaml.Media
{
    public class Brush : DependencyObject
    {
    }

    /// <summary>A colour as the XAML writes it ("#RRGGBB").</summary>
    public class SolidColorBrush : Brush
    {
        /// <summary>
        /// Keeps the colour as the XAML's text; the platform's SolidColorBrush holds a
        /// Windows.UI.Color struct and has a public constructor.
        /// </summary>
        internal SolidColorBrush(string color)
        {
            Color = color;
        }

        internal string Color { get; private set; }
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public class BitmapImage : DependencyObject
    {
    }
}

namespace Windows.UI.Xaml.Media.Animation
{
    [ContentProperty(Name = "Children")]
    public class Storyboard : DependencyObject
    {
        public IList<ObjectAnimationUsingKeyFrames> Children { get; } = new List<ObjectAnimationUsingKeyFrames>();
    }

    /// <summary>Sets one property of a named element to its last key frame's value.</summary>
    [ContentProperty(Name = "KeyFrames")]
    public class ObjectAnimationUsingKeyFrames : DependencyObject
    {
        private object target;
        private global::System.Reflection.PropertyInfo property;
        private object oldValue;

        public IList<DiscreteObjectKeyFrame> KeyFrames { get; } = new List<DiscreteObjectKeyFrame>();

        internal string TargetName { get; set; }

        internal string TargetProperty { get; set; }

        internal void Apply(FrameworkElement scope)
        {
            target = scope.FindName(TargetName);
            property = target == null ? null : target.GetType().GetProperty(TargetProperty);
            if (property == null || KeyFrames.Count == 0)
            {
                return;
            }
            oldValue = property.GetValue(target);
            property.SetValue(target, XamlLoader.ConvertTo(KeyFrames.Last().Value, property.PropertyType));
        }

        internal void Undo()
        {
            if (property != null)
            {
                property.SetValue(target, oldValue);
                property = null;
            }
        }
    }

    public class DiscreteObjectKeyFrame : DependencyObject
    {
        public object Value { get; set; }
    }
}

namespace Windows.UI.Xaml.Data
{
    public interface ICollectionViewGroup
    {
        object Group { get; }
    }

    public interface ICollectionView
    {
        IList<object> CollectionGroups { get; }
    }

    public class CollectionViewSource : DependencyObject
    {
        public object Source { get; set; }

        public bool IsSourceGrouped { get; set; }

        public ICollectionView View
        {
            get { return new CollectionView(this); }
        }

        private sealed class CollectionView : ICollectionView
        {
            private readonly CollectionViewSource source;

            public CollectionView(CollectionViewSource source)
            {
                this.source = source;
            }

            public IList<object> CollectionGroups
            {
                get
                {
                    var groups = source.IsSourceGrouped ? source.Source as IEnumerable : null;
                    return groups == null
                        ? new List<object>()
                        : groups.Cast<object>().Select(g => (object)new ViewGroup { Group = g }).ToList();
                }
            }
        }

        private sealed class ViewGroup : ICollectionViewGroup
        {
            public object Group { get; set; }
        }
    }
}

namespace Windows.UI.Xaml.Navigation
{
    public enum NavigationMode
    {
        New,
        Back,
        Forward,
        Refresh
    }

    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(object parameter, NavigationMode mode)
        {
            Parameter = parameter;
            NavigationMode = mode;
        }

        public object Parameter { get; private set; }

        public NavigationMode NavigationMode { get; private set; }
    }

    public sealed class PageStackEntry
    {
        internal PageStackEntry(Type sourcePageType, object parameter)
        {
            SourcePageType = sourcePageType;
            Parameter = parameter;
        }

        public Type SourcePageType { get; private set; }

        public object Parameter { get; private set; }
    }
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    internal static class PrimitivesNamespace
    {
    }
}

namespace Windows.UI.Xaml.Documents
{
    internal static class DocumentsNamespace
    {
    }
}

namespace Windows.UI.Xaml.Shapes
{
    internal static class ShapesNamespace
    {
    }
}

namespace Windows.UI.Xaml.Controls
{
    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class ItemClickEventArgs : RoutedEventArgs
    {
        internal ItemClickEventArgs(object clickedItem)
        {
            ClickedItem = clickedItem;
        }

        public object ClickedItem { get; private set; }
    }

    public class Control : FrameworkElement
    {
        /// <summary>The control that has the focus.</summary>
        internal static Control Focused;

        /// <summary>
        /// Always succeeds here and ignores the FocusState argument; the platform returns false
        /// when the control cannot take focus, for example when it is disabled or not visible.
        /// </summary>
        public bool Focus(FocusState value)
        {
            Focused = this;
            OnFocus();
            return true;
        }

        internal virtual void OnFocus()
        {
        }
    }

    [ContentProperty(Name = "Content")]
    public class ContentControl : Control
    {
        public object Content { get; set; }

        internal override IEnumerable<FrameworkElement> ChildElements()
        {
            yield return Content as FrameworkElement;
        }
    }

    [ContentProperty(Name = "Content")]
    public class UserControl : Control
    {
        public UIElement Content { get; set; }

        internal override IEnumerable<FrameworkElement> ChildElements()
        {
            yield return Content as FrameworkElement;
        }
    }

    public class Page : UserControl
    {
        public Frame Frame { get; internal set; }

        public AppBar BottomAppBar { get; set; }

        internal override IEnumerable<FrameworkElement> ChildElements()
        {
            return base.ChildElements().Concat(new FrameworkElement[] { BottomAppBar });
        }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }
    }

    [ContentProperty(Name = "Children")]
    public class Panel : FrameworkElement
    {
        public IList<UIElement> Children { get; } = new List<UIElement>();

        internal override IEnumerable<FrameworkElement> ChildElements()
        {
            return Children.OfType<FrameworkElement>();
        }
    }

    public class Grid : Panel
    {
        public IList<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
    }

    public class RowDefinition : DependencyObject
    {
    }

    public class StackPanel : Panel
    {
    }

    [ContentProperty(Name = "Child")]
    public class Border : FrameworkElement
    {
        public UIElement Child { get; set; }

        internal override IEnumerable<FrameworkElement> ChildElements()
        {
            yield return Child as FrameworkElement;
        }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }

        public Brush Foreground { get; set; }
    }

    public class ProgressBar : Control
    {
        public double Value { get; set; }

        public double Maximum { get; set; } = 100;
    }

    public class TextBox : Control
    {
        private string text = string.Empty;

        public event KeyEventHandler KeyDown;

        public event RoutedEventHandler GotFocus;

        public string Text
        {
            get { return text; }
            set
            {
                text = value ?? string.Empty;
                IsSelected = false;
                Changed("Text");
            }
        }

        /// <summary>Whether all the text is selected, ready to be copied.</summary>
        internal bool IsSelected { get; private set; }

        public void SelectAll()
        {
            IsSelected = true;
        }

        internal override void OnFocus()
        {
            GotFocus?.Invoke(this, new RoutedEventArgs());
        }

        internal void PressKey(VirtualKey key)
        {
            KeyDown?.Invoke(this, new KeyRoutedEventArgs(key));
        }
    }

    public class PasswordBox : Control
    {
        private string password = string.Empty;

        public event KeyEventHandler KeyDown;

        public string Password
        {
            get { return password; }
            set
            {
                password = value ?? string.Empty;
                Changed("Password");
            }
        }

        internal void PressKey(VirtualKey key)
        {
            KeyDown?.Invoke(this, new KeyRoutedEventArgs(key));
        }
    }

    public class CheckBox : ContentControl
    {
        private bool? isChecked = false;

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                Changed("IsChecked");
            }
        }
    }

    public class Button : ContentControl
    {
        /// <summary>
        /// Nothing in this stub runs the command; on the phone a tap calls Command.Execute with
        /// CommandParameter, and the button's IsEnabled follows CanExecute.
        /// </summary>
        public ICommand Command { get; set; }
    }

    public class ToggleSwitch : Control
    {
        private bool isOn;

        public event RoutedEventHandler Toggled;

        public object Header { get; set; }

        /// <summary>Raises Toggled whenever the value changes, also when code sets it.</summary>
        public bool IsOn
        {
            get { return isOn; }
            set
            {
                if (isOn == value)
                {
                    return;
                }
                isOn = value;
                Toggled?.Invoke(this, new RoutedEventArgs());
            }
        }
    }

    [ContentProperty(Name = "HeaderTemplate")]
    public class GroupStyle : DependencyObject
    {
        public DataTemplate HeaderTemplate { get; set; }

        public bool HidesIfEmpty { get; set; }
    }

    public class ListViewBase : Control
    {
        public event ItemClickEventHandler ItemClick;

        public object ItemsSource { get; set; }

        public DataTemplate ItemTemplate { get; set; }

        public IList<GroupStyle> GroupStyle { get; } = new List<GroupStyle>();

        public bool IsItemClickEnabled { get; set; }

        /// <summary>The group that the list is scrolled to, from the jump list, or null.</summary>
        internal object ScrolledToGroup { get; set; }

        internal void RaiseItemClick(object item)
        {
            if (IsItemClickEnabled)
            {
                ItemClick?.Invoke(this, new ItemClickEventArgs(item));
            }
        }
    }

    public class ListView : ListViewBase
    {
    }

    public class GridView : ListViewBase
    {
    }

    public class SemanticZoom : Control
    {
        public ListViewBase ZoomedInView { get; set; }

        public ListViewBase ZoomedOutView { get; set; }

        /// <summary>False while the person looks at the jump list.</summary>
        internal bool IsZoomedInViewActive { get; set; } = true;

        internal override IEnumerable<FrameworkElement> ChildElements()
        {
            return new FrameworkElement[] { ZoomedInView, ZoomedOutView };
        }
    }

    [ContentProperty(Name = "Sections")]
    public class Hub : Control
    {
        public object Header { get; set; }

        public IList<HubSection> Sections { get; } = new List<HubSection>();

        /// <summary>
        /// Empty in this stub, so the hub does not move; the platform scrolls the given section
        /// into view.
        /// </summary>
        public void ScrollToSection(HubSection section)
        {
        }

        internal override IEnumerable<FrameworkElement> ChildElements()
        {
            return Sections;
        }
    }

    /// <summary>Realizes its template as soon as it gets one; the content inherits the hub's data.</summary>
    [ContentProperty(Name = "ContentTemplate")]
    public class HubSection : Control
    {
        private DataTemplate contentTemplate;
        private FrameworkElement content;

        public object Header { get; set; }

        public DataTemplate ContentTemplate
        {
            get { return contentTemplate; }
            // A null template throws NullReferenceException here, while the platform accepts null
            // as it does for any template property.
            set
            {
                contentTemplate = value;
                content = (FrameworkElement)value.LoadContent();
                content.Parent = this;
            }
        }

        internal override IEnumerable<FrameworkElement> ChildElements()
        {
            yield return content;
        }
    }

    public class AppBar : ContentControl
    {
    }

    [ContentProperty(Name = "PrimaryCommands")]
    public class CommandBar : AppBar
    {
        public IList<AppBarButton> PrimaryCommands { get; } = new List<AppBarButton>();

        public IList<AppBarButton> SecondaryCommands { get; } = new List<AppBarButton>();

        internal override IEnumerable<FrameworkElement> ChildElements()
        {
            return PrimaryCommands.Concat(SecondaryCommands);
        }
    }

    public class AppBarButton : Button
    {
        public string Label { get; set; }

        /// <summary>The symbol's name, as the XAML writes it.</summary>
        public string Icon { get; set; }
    }

    public enum ContentDialogResult
    {
        None,
        Primary,
        Secondary
    }

    public class ContentDialogButtonClickEventArgs
    {
        public bool Cancel { get; set; }
    }

    public class ContentDialogOpenedEventArgs
    {
    }

    public class ContentDialog : ContentControl
    {
        private TaskCompletionSource<ContentDialogResult> result;

        public event TypedEventHandler<ContentDialog, ContentDialogButtonClickEventArgs> PrimaryButtonClick;

        public event TypedEventHandler<ContentDialog, ContentDialogButtonClickEventArgs> SecondaryButtonClick;

        public event TypedEventHandler<ContentDialog, ContentDialogOpenedEventArgs> Opened;

        public string PrimaryButtonText { get; set; }

        public string SecondaryButtonText { get; set; }

        public IAsyncOperation<ContentDialogResult> ShowAsync()
        {
            result = new TaskCompletionSource<ContentDialogResult>();
            Shell.Dialogs.Add(this);
            BindingExpression.RefreshTree(this);
            Opened?.Invoke(this, new ContentDialogOpenedEventArgs());
            return AsyncInfo.From(result.Task);
        }

        /// <summary>The person taps a button; a click handler that sets Cancel keeps the dialog open.</summary>
        internal void Tap(ContentDialogResult button)
        {
            var args = new ContentDialogButtonClickEventArgs();
            var handler = button == ContentDialogResult.Primary ? PrimaryButtonClick : SecondaryButtonClick;
            handler?.Invoke(this, args);
            if (!args.Cancel)
            {
                Close(button);
            }
        }

        internal void Close(ContentDialogResult button)
        {
            if (Shell.Dialogs.Remove(this))
            {
                result.SetResult(button);
            }
        }
    }

    public class Frame : ContentControl
    {
        public IList<PageStackEntry> BackStack { get; } = new List<PageStackEntry>();

        public int BackStackDepth
        {
            get { return BackStack.Count; }
        }

        public bool CanGoBack
        {
            get { return BackStack.Count > 0; }
        }

        public Type CurrentSourcePageType { get; private set; }

        private object CurrentParameter { get; set; }

        public bool Navigate(Type sourcePageType)
        {
            return Navigate(sourcePageType, null);
        }

        /// <summary>
        /// Always returns true and builds a new page each time; the platform raises
        /// OnNavigatingFrom first, returns false when that is cancelled, and can reuse a cached
        /// page where NavigationCacheMode allows.
        /// </summary>
        public bool Navigate(Type sourcePageType, object parameter)
        {
            var page = Content as Page;
            if (page != null)
            {
                page.OnNavigatedFrom(new NavigationEventArgs(parameter, NavigationMode.New));
                FrameworkElement.RaiseUnloaded(page);
                BackStack.Add(new PageStackEntry(CurrentSourcePageType, CurrentParameter));
            }
            Show(sourcePageType, parameter, NavigationMode.New);
            return true;
        }

        public void GoBack()
        {
            var entry = BackStack.Last();
            var page = (Page)Content;
            page.OnNavigatedFrom(new NavigationEventArgs(entry.Parameter, NavigationMode.Back));
            FrameworkElement.RaiseUnloaded(page);
            BackStack.Remove(entry);
            Show(entry.SourcePageType, entry.Parameter, NavigationMode.Back);
        }

        /// <summary>
        /// The pages and parameters of the back stack and the current page, a line each as type
        /// and Base64 parameter. The current page is told that it is left, so it saves its state.
        /// </summary>
        public string GetNavigationState()
        {
            var page = Content as Page;
            if (page != null)
            {
                page.OnNavigatedFrom(new NavigationEventArgs(CurrentParameter, NavigationMode.Forward));
            }
            var entries = BackStack.Concat(new[] { new PageStackEntry(CurrentSourcePageType, CurrentParameter) });
            // Each parameter is cast to string, so a number or Guid parameter throws
            // InvalidCastException here; the platform's navigation state also serializes those
            // basic types.
            return string.Join("\n", entries.Where(e => e.SourcePageType != null).Select(e =>
                e.SourcePageType.FullName + " " + (e.Parameter == null ? "-" : Convert.ToBase64String(global::System.Text.Encoding.UTF8.GetBytes((string)e.Parameter)))));
        }

        public void SetNavigationState(string navigationState)
        {
            var entries = navigationState.Split('\n').Select(line => line.Split(' ')).Select(parts => new PageStackEntry(
                Application.Current.GetType().Assembly.GetType(parts[0], true),
                parts[1] == "-" ? null : global::System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])))).ToList();
            BackStack.Clear();
            foreach (var entry in entries.Take(entries.Count - 1))
            {
                BackStack.Add(entry);
            }
            Show(entries.Last().SourcePageType, entries.Last().Parameter, NavigationMode.Refresh);
        }

        private void Show(Type sourcePageType, object parameter, NavigationMode mode)
        {
            var page = (Page)Activator.CreateInstance(sourcePageType);
            page.Frame = this;
            page.Parent = this;
            Content = page;
            CurrentSourcePageType = sourcePageType;
            CurrentParameter = parameter;
            page.OnNavigatedTo(new NavigationEventArgs(parameter, mode));
            BindingExpression.RefreshTree(page);
            FrameworkElement.RaiseLoaded(page);
        }
    }
}
