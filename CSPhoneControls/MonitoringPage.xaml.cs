using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CSPhoneControls
{
    /// <summary>
    /// Страница "Мониторинга"
    /// </summary>
    public partial class MonitoringPage : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Cсылка на список с информацией о вызовах
        /// </summary>
        private ObservableCollection<CallToPhone> callsList = new ObservableCollection<CallToPhone>();
        /// <summary>
        /// Cсылка на список с информацией о вызовах, которые нуже удалить из основного списка
        /// </summary>
        private Collection<CallToPhone> deletedCallsList = new ObservableCollection<CallToPhone>();
        /// <summary>
        /// HanUp click event-ивент кнопки закрытия мониторинга
        /// </summary>
        public event EventHandler CancelClick;
        /// <summary>
        /// PropertyChanged event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// PropertyChanged event
        /// </summary>
        protected void OnPropertyChanged(String name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public MonitoringPage()
        {
            InitializeComponent();
            header.mClose.Margin = new Thickness(0, 0, 8, 0);
        }

        /// <summary>
        /// Ссылка на список звонков, установленных в работу
        /// </summary>
        public ObservableCollection<CallToPhone> CallsList
        {
            get
            {
                // This always returns the same instance, so the XAML binding never needs a change
                // notification for this property.
                return callsList;
            }
        }

        /// <summary>
        /// Cсылка на список с информацией о вызовах, которые нуже удалить из основного списка
        /// </summary>
        public Collection<CallToPhone> DeletedCallsList
        {
            get
            {
                return deletedCallsList;
            }
        }

        private void mClose_Click(object sender, EventArgs e)
        {
            if (CancelClick != null)
                CancelClick(this, e);
        }

        /// <summary>
        /// Запуск анимации скрытия анонимационного объекта(напр. "Border")
        /// </summary>
        /// <param name="animated">анимационный объект</param>
        /// <param name="ctp">Информация о журналируемом звонке</param>
        private void StartCloseAnimation(Border animated, CallToPhone ctp)
        {
            try
            {
                // Deleted is set before the storyboard is built, so the item is marked even if
                // setting up the fade throws and the exception is swallowed.
                ctp.Deleted = true;

                // Opacity fades from 1 to 0 over one second. The item stays in CallsList, and its
                // buttons stay clickable, until the storyboard's Completed fires.
                DoubleAnimation hideAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1));
                Storyboard.SetTarget(hideAnimation, animated);
                Storyboard.SetTargetProperty(hideAnimation, new PropertyPath(Border.OpacityProperty));
                Storyboard storyboard = new Storyboard { Children = { hideAnimation } };
                // The lambda captures this border and this call, so each fade removes its own item
                // even when several fades overlap.
                storyboard.Completed += (s, e) => hideAnimation_Completed(animated, ctp);
                storyboard.Begin();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Реакция на событие окончания анимации скрытия анонимационного объекта(напр. "Border")
        /// </summary>
        /// <param name="animated">анимационный объект</param>
        /// <param name="ctp">Информация о журналируемом звонке</param>
        private void hideAnimation_Completed(Border animated, CallToPhone ctp)
        {
            // The same call can be faded twice, once by its X button and once by HideCTP. The
            // later completion finds it already gone and skips the removal.
            if (CallsList.Contains(ctp))
            {
                CallsList.Remove(ctp);
                CollectionViewSource.GetDefaultView(CallsList).Refresh();
            }
            // This runs after every fade, even one whose item was already removed, so listeners
            // can get CancelClick more than once. Here they get null EventArgs.
            if (CallsList.Count == 0 && CancelClick != null)
                CancelClick(this, null);
        }

        private void mCloseCall_Click(object sender, RoutedEventArgs e)
        {
            #region Удаление элемента списка звонков из отображаемого

            try
            {
                if (sender != null && (sender is Button))
                {
                    object item = ((Button)sender).DataContext;
                    if (item != null)
                    {
                        CallToPhone ctp = item as CallToPhone;
                        // This relies on the item template nesting the Button in a DockPanel
                        // inside the AnimatedBorder. Changing that nesting breaks the lookup.
                        var animatedControl = ((sender as Button).Parent as DockPanel).Parent as Border;
                        // This page only adds to the list and never removes from it.
                        deletedCallsList.Add(ctp);
                        StartCloseAnimation(animatedControl, ctp);
                    }
                }
            }
            catch
            {
            }
           
            #endregion
        }
        /// <summary>
        /// Поднять трубку
        /// </summary>
        private void mPickupCall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender != null && (sender is Button))
                {
                    object item = ((Button)sender).DataContext;
                    if (item != null)
                    {
                        CallToPhone ctp = item as CallToPhone;
                        if (Pickup != null)
                        {
                            Pickup(ctp.extension);
                            // Pressed is set only when Pickup has a subscriber and its handler
                            // returns without throwing.
                            ctp.Pressed = true;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pickup
        /// </summary>
        public event Action<string> Pickup;

        
        
        /// <summary>
        /// Поиск первого дочернего визуального элемента заданного типа
        /// </summary>
        /// <typeparam name="childItem">тип искомого элемента</typeparam>
        /// <param name="obj">корневой элемент поиска</param>
        /// <returns>найденный элемент или null</returns>
        private childItem FindVisualChild<childItem>(DependencyObject obj)
            where
            childItem : DependencyObject
        {
            // This is a depth-first search that returns the first match in pre-order, or null when
            // nothing matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                    return (childItem)child;
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }

        /// <summary>
        /// Скрытие "эл. журнала", соответствующего телефонному звонку
        /// </summary>
        /// <param name="ctp">Информация о журналируемом звонке</param>
        public void HideCTP(CallToPhone ctp)
        {
            // ContainerFromItem gives null for an item with no generated container (the pad was
            // not shown). Such a call is removed at once, without the fade.
            var cp = callItemsControl.ItemContainerGenerator.ContainerFromItem(ctp) as ContentPresenter;
            Border connectionStateBorder = null;
            if (cp != null)
            {
                // The template must be applied before FindName can locate AnimatedBorder inside
                // it.
                cp.ApplyTemplate();
                connectionStateBorder = cp.ContentTemplate.FindName("AnimatedBorder", cp) as Border;
            }
            if (connectionStateBorder != null)
                StartCloseAnimation(connectionStateBorder, ctp);
            else
            {
                ctp.Deleted = true;
                hideAnimation_Completed(null, ctp);
            }
        }

        private void AnimatedBorder_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            
        }
    }
}
