/*
 * Pairs one Outlook calendar folder with a checked flag and raises change notifications so that
 * bound views update.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool isChecked;
        private OutlookCalendarFolder outlookCalendarFolder;

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // Setting the current value returns early, so no event is raised for a set that
                // changes nothing.
                if (isChecked == value) return;
                isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get => outlookCalendarFolder;
            set
            {
                // Folders are compared by reference, so assigning a different object with equal
                // contents still raises the event.
                if (ReferenceEquals(outlookCalendarFolder, value)) return;
                outlookCalendarFolder = value;
                OnPropertyChanged("OutlookCalendarFolder");
            }
        }

        protected void OnPropertyChanged(string propertyName) => PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// The event starts with an empty delegate, so OnPropertyChanged can invoke it without a
        /// null check even when nothing is subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
