/*
 * Holds one step's text, progress text and selection flag for data binding; each setter stores the
 * value and then raises PropertyChanged with the property's name, even when the new value equals
 * the old one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FlowController
{
    public class SequenceStepItem : INotifyPropertyChanged
    {
        private string _baseText = "";
        private string _progress = "";
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public string BaseText
        {
            get => _baseText;
            set { _baseText = value; OnPropertyChanged(); }
        }

        public string Progress
        {
            get => _progress;
            set { _progress = value; OnPropertyChanged(); }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// CallerMemberName fills name with the calling property's name, so each setter can call
        /// this without passing anything.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
