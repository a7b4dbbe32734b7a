/*
 * A wizard list row that pairs a calendar folder with a check box, and raises a change notice for
 * IsChecked so that a bound view follows it.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
  /// <summary>A calendar folder as the wizard lists it, with its check box.</summary>
  public class OutlookCalendarModelItem : INotifyPropertyChanged
  {
    private bool _isChecked;

    public event PropertyChangedEventHandler PropertyChanged;

    public OutlookCalendarFolder OutlookCalendarFolder { get; set; }

    public bool IsChecked
    {
      get { return _isChecked; }
      set
      {
        // Setting the value it already holds raises no notice.
        if (_isChecked == value) return;
        _isChecked = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
      }
    }
  }
}
