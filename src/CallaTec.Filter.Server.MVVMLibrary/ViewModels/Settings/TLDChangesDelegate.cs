/*
 * Defines the callback type used to hand a batch of changed TLDRuleSurrogate entries to a
 * subscriber.
 */
using CallaTec.Filter.Models;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Server.MVVMLibrary.Controllers;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.MVVM;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;
using Resources = CallaTec.Filter.Server.MVVMLibrary.Resources;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{
    /// <summary>
    /// Subscribers receive the whole set of changes as one list in a single call.
    /// </summary>
    public delegate void TLDChangesDelegate(List<TLDRuleSurrogate> ChangesTLDs);
}
