using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Prirorio.Model;
using Unity;

namespace Prirorio.ViewModels
{
    /// <summary>
    /// The main window: one tab view model per configured page, built anew for every session.
    /// </summary>
    public class MainVm : INotifyPropertyChanged
    {
        private readonly Configuration _configuration;
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;
        private object _selectedTab;

        public ObservableCollection<object> Tabs { get; } = new ObservableCollection<object>();

        public object SelectedTab
        {
            get => _selectedTab;
            set
            {
                _selectedTab = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public MainVm(Configuration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Runs on the UI thread; the tabs of the previous session are dropped.
        /// </summary>
        public void LoadTabs(IUnityContainer appContainer)
        {
            Tabs.Clear();
            foreach (var page in _configuration.Pages)
                Tabs.Add(appContainer.Resolve(page));
            SelectedTab = Tabs.FirstOrDefault();
        }

        public void SelectTabByType(Type tabType)
        {
            _synchronizationContext.Post(_ => SelectedTab = Tabs.FirstOrDefault(x => x.GetType() == tabType) ?? SelectedTab, null);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
