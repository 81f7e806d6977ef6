/*
 * Empty view model type that adds nothing to ViewModelBase.
 */
using CallaTec.MVVM;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Notifications
{
    public class RecommendedSiteViewModel: ViewModelBase
    {
    }
}
