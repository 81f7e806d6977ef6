/*
 * View model holding a progress value for binding, notifying listeners on every set.
 */
using CallaTec.MVVM;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Notifications
{
    public class ProgressBarViewModel : ViewModelBase
    {

        private double _progress;

        public double Progress
        {
            get
            {
                return _progress;
            }

            set
            {
                _progress = value;
                // Any positive value is stored as 100, for example 0.4 becomes 100; zero and
                // negative values stay unchanged.
                if (_progress >  0)
	            {
		            _progress = 100;
	            }
                OnPropertyChanged("Progress");
            }
        }

    }
}
