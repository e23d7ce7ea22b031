/*
 * Holds the part-of-speech choice for the word registration form both as a list index and as its
 * display text. Each setter updates the other and raises PropertyChanged for both, so bindings on
 * either stay in step.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZalreLia.Properties;

namespace ZalreLia.Controls
{
    public class MainViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name ?? string.Empty));

        /// <summary>
        /// A word's position in this list is the index stored with a dictionary entry; index 0 is
        /// Resources.None.
        /// </summary>
        public ObservableCollection<string> PartOfSpeechs { get; } = new()
        {
            Resources.None,
            Resources.PersonName,
            Resources.PlaceName,
            Resources.StationName,
            Resources.OrganizationName,
            Resources.Idioms,
            Resources.Abbreviation
        };

        private string _selectedPartOfSpeech = Resources.None;
        private int _selectedPartOfSpeechIndex;

        public int SelectedPartOfSpeechIndex
        {
            get => _selectedPartOfSpeechIndex;
            set
            {
                // Clamps into the list range. With seven entries, 9 becomes 6 and -1 becomes 0.
                var safe = System.Math.Max(0, System.Math.Min(value, PartOfSpeechs.Count - 1));
                if (_selectedPartOfSpeechIndex == safe) return;
                _selectedPartOfSpeechIndex = safe;
                OnPropertyChanged();
                // Keep the text property in sync
                var newText = PartOfSpeechs[_selectedPartOfSpeechIndex];
                if (_selectedPartOfSpeech != newText)
                {
                    _selectedPartOfSpeech = newText;
                    OnPropertyChanged(nameof(SelectedPartOfSpeech));
                }
            }
        }

        public string SelectedPartOfSpeech
        {
            get => _selectedPartOfSpeech;
            set
            {
                // Blank text maps to Resources.None, and text not in the list maps to index 0. The
                // index setter then finds the text already matching and raises no second change.
                var newValue = string.IsNullOrWhiteSpace(value) || !PartOfSpeechs.Contains(value) ? Resources.None : value;
                if (_selectedPartOfSpeech == newValue) return;
                _selectedPartOfSpeech = newValue;
                OnPropertyChanged();
                // Keep the index property in sync
                var idx = PartOfSpeechs.IndexOf(newValue);
                SelectedPartOfSpeechIndex = idx >= 0 ? idx : 0;
            }
        }
    }
}
