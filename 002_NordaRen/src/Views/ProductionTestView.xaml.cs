using System.Windows;
using System.Windows.Controls;
using NordaRen.ViewModels;

namespace NordaRen.Views
{
    public partial class ProductionTestView : UserControl
    {
        public ProductionTestView()
        {
            InitializeComponent();
            
            // Subscribe to DataContextChanged to monitor ViewModel
            DataContextChanged += ProductionTestView_DataContextChanged;
            Loaded += ProductionTestView_Loaded;
        }
        
        private void ProductionTestView_Loaded(object sender, RoutedEventArgs e)
        {
            // Also subscribe to ScrollViewer's ScrollChanged event
            if (LogScrollViewer != null)
            {
                LogScrollViewer.ScrollChanged += LogScrollViewer_ScrollChanged;
            }
        }
        
        /// <summary>
        /// Only a growing extent triggers this, so a user scrolling by hand (no extent change) is
        /// not pulled back to the bottom.
        /// </summary>
        private void LogScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // If content height increased (new content added), auto-scroll to bottom
            if (e.ExtentHeightChange > 0)
            {
                if (sender is ScrollViewer scrollViewer)
                {
                    scrollViewer.ScrollToEnd();
                }
            }
        }
        
        private void ProductionTestView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribe old ViewModel
            if (e.OldValue is ProductionTestViewModel oldViewModel)
            {
                // Detaching here stops a replaced view model's log from scrolling this view or
                // holding a reference to it.
                oldViewModel.LogItems.CollectionChanged -= LogItems_CollectionChanged;
            }
            
            // Subscribe to new ViewModel
            if (e.NewValue is ProductionTestViewModel newViewModel)
            {
                newViewModel.LogItems.CollectionChanged += LogItems_CollectionChanged;
            }
        }
        
        private void LogItems_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // When items are added to the collection, auto-scroll to bottom after rendering is complete
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                // Delay execution, ensure UI rendering is complete
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // The second hop waits until the dispatcher is idle, after layout and
                    // rendering, so the ScrollViewer's extent already includes the new item.
                    // Scrolling straight from the collection event would stop short of it.
                    Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        if (LogScrollViewer != null)
                        {
                            LogScrollViewer.ScrollToEnd();
                        }
                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }
    }
}
