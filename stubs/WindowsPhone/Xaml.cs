// Stand-in for the Windows Phone 8.1 SDK: the core of the XAML runtime (elements, application,
// window, visual states, templates). Only what the app's code and XAML use.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Animation;
using WindowsPhone;

namespace Windows.UI.Xaml.Markup
{
    /// <summary>Names the property that an element's XAML child elements fill.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public string Name { get; set; }
    }
}

namespace Windows.UI.Xaml
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum FocusState
    {
        Pointer,
        Programmatic
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public delegate void SuspendingEventHandler(object sender, SuspendingEventArgs e);

    public delegate void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e);

    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public class ApplicationInitializationCallbackParams
    {
    }

    public class UnhandledExceptionEventArgs : EventArgs
    {
        internal UnhandledExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }

        public bool Handled { get; set; }
    }

    public class DependencyObject
    {
        internal readonly List<BindingExpression> Bindings = new List<BindingExpression>();

        public CoreDispatcher Dispatcher
        {
            get { return CoreDispatcher.Current; }
        }

        /// <summary>Tells the two-way bindings on this object that one of its properties changed.</summary>
        internal void Changed(string property)
        {
            foreach (var binding in Bindings.Where(b => b.Property.Name == property).ToList())
            {
                binding.WriteBack();
            }
        }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }

        public bool IsHitTestVisible { get; set; } = true;
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;
        private bool hasDataContext;

        internal FrameworkElement Parent;

        /// <summary>The names registered by the XAML file that this element is the root of.</summary>
        internal Dictionary<string, object> NameScope;

        /// <summary>The visual state groups that the XAML attaches to this element.</summary>
        internal readonly List<VisualStateGroup> VisualStateGroups = new List<VisualStateGroup>();

        public event RoutedEventHandler Loaded;

        public event RoutedEventHandler Unloaded;

        public string Name { get; set; }

        public string Language { get; set; }

        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        public object DataContext
        {
            get
            {
                if (hasDataContext)
                {
                    return dataContext;
                }
                return Parent == null ? null : Parent.DataContext;
            }
            set
            {
                var changed = !hasDataContext || !ReferenceEquals(dataContext, value);
                dataContext = value;
                hasDataContext = true;
                if (changed)
                {
                    BindingExpression.RefreshTree(this);
                }
            }
        }

        public object FindName(string name)
        {
            for (var element = this; element != null; element = element.Parent)
            {
                object found;
                if (element.NameScope != null && element.NameScope.TryGetValue(name, out found))
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>The elements directly below this one, for bindings, Loaded and the screen.</summary>
        internal virtual IEnumerable<FrameworkElement> ChildElements()
        {
            return Enumerable.Empty<FrameworkElement>();
        }

        internal IEnumerable<FrameworkElement> Tree()
        {
            yield return this;
            foreach (var child in ChildElements().Where(c => c != null))
            {
                foreach (var element in child.Tree())
                {
                    yield return element;
                }
            }
        }

        internal static void RaiseLoaded(FrameworkElement root)
        {
            foreach (var element in root.Tree().ToList())
            {
                element.Loaded?.Invoke(element, new RoutedEventArgs());
            }
        }

        internal static void RaiseUnloaded(FrameworkElement root)
        {
            foreach (var element in root.Tree().ToList())
            {
                element.Unloaded?.Invoke(element, new RoutedEventArgs());
            }
        }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    [Markup.ContentProperty(Name = "Template")]
    public class DataTemplate : DependencyObject
    {
        /// <summary>The template's XAML and the loader that realizes it.</summary>
        internal Func<FrameworkElement> Factory;

        public DependencyObject LoadContent()
        {
            return Factory();
        }
    }

    public class Window
    {
        public static Window Current { get; } = new Window();

        public UIElement Content { get; set; }

        /// <summary>
        /// Activate does nothing in this stub, whereas in Windows Runtime it shows the window and
        /// brings it to the foreground.
        /// </summary>
        public void Activate()
        {
        }
    }

    [Markup.ContentProperty(Name = "States")]
    public class VisualStateGroup : DependencyObject
    {
        internal VisualState CurrentState;

        public IList<VisualState> States { get; } = new List<VisualState>();
    }

    [Markup.ContentProperty(Name = "Storyboard")]
    public class VisualState : DependencyObject
    {
        public string Name { get; set; }

        public Storyboard Storyboard { get; set; }
    }

    public class VisualStateManager : DependencyObject
    {
        /// <summary>
        /// Undoes the values that the group's current state set, then sets the new state's
        /// values on their named targets.
        /// </summary>
        public static bool GoToState(Control control, string stateName, bool useTransitions)
        {
            // The useTransitions argument is ignored here. The new state's values are set at once,
            // whereas Windows Runtime can animate the change through the group's visual
            // transitions. This stub also stops at the first group that holds a state of that
            // name.
            foreach (var group in control.Tree().SelectMany(e => e.VisualStateGroups))
            {
                var state = group.States.FirstOrDefault(s => s.Name == stateName);
                if (state == null)
                {
                    continue;
                }
                if (group.CurrentState != null && group.CurrentState.Storyboard != null)
                {
                    foreach (var animation in group.CurrentState.Storyboard.Children.AsEnumerable().Reverse())
                    {
                        animation.Undo();
                    }
                }
                group.CurrentState = state;
                if (state.Storyboard != null)
                {
                    foreach (var animation in state.Storyboard.Children)
                    {
                        animation.Apply(control);
                    }
                }
                return true;
            }
            return false;
        }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public event SuspendingEventHandler Suspending;

        public event EventHandler<object> Resuming;

        public event UnhandledExceptionEventHandler UnhandledException;

        public static void Start(ApplicationInitializationCallback callback)
        {
            TextPhone.Run(callback);
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            // The stub reads the .xaml file from disk under the program's base directory at run
            // time. Windows Runtime instead loads the component's XAML from the app package.
            XamlLoader.Load(component, resourceLocator);
        }

        /// <summary>Closes the app; may be called from any thread.</summary>
        public void Exit()
        {
            TextPhone.RequestExit();
        }

        protected internal virtual void OnLaunched(LaunchActivatedEventArgs args)
        {
        }

        protected internal virtual void OnActivated(IActivatedEventArgs args)
        {
        }

        protected internal virtual void OnFileActivated(FileActivatedEventArgs args)
        {
        }

        internal void RaiseSuspending(SuspendingEventArgs args)
        {
            Suspending?.Invoke(this, args);
        }

        internal void RaiseResuming()
        {
            Resuming?.Invoke(this, null);
        }

        /// <summary>Offers an exception that escaped the app's code; true when the app handled it.</summary>
        internal bool RaiseUnhandledException(Exception exception)
        {
            var args = new UnhandledExceptionEventArgs(exception);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }
    }
}
