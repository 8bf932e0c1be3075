/*
 * Drives the diagnostics screen for a device with an installed service. OnLoad clears the results,
 * builds a collection view grouped by each item's Group once, and wires the Test command to
 * OnTest. OnTest queries the service status on a background task, shows its MXS hostname, then
 * runs four groups of checks in order. Every check goes through AddItem, which skips it when the
 * previous check in its chain returned ERROR, turns exceptions into ERROR results, and appends a
 * row to Items on the UI thread. Progress text shows while the task runs and a continuation hides
 * it.
 */
using Fenvovan.LORRERIX.DataAcquiring.Status;
using Fenvovan.LORRERIX.Diagnostics.Testers;
using Fenvovan.LORRERIX.Diagnostics.WPF.DTO;
using Fenvovan.LORRERIX.Diagnostics.WPF.Debug;
using Fenvovan.LORRERIX.Installers.Common;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace Fenvovan.LORRERIX.Diagnostics.WPF.Views.Existing
{
    public class ExistingDevicePresenter
    {
        /// <summary>
        /// A new source replaces this one on every test run. Its token is only handed to StartNew,
        /// so cancelling it before the task is scheduled would keep the checks from starting.
        /// </summary>
        private CancellationTokenSource _activeCancellationTokenSource;

        public DiagnosticsToolView View { get; set; }
        public ExistingDeviceViewModel ViewModel { get; set; }

        public ExistingDevicePresenter(DiagnosticsToolView view, ExistingDeviceViewModel vm)
        {
            View = view;
            ViewModel = vm;
        }

        public virtual void OnLoad()
        {
            ViewModel.Items.Clear();
            
            // The view is created only once, so repeated loads do not stack a second group
            // description on the same view.
            if (ViewModel.CollectionView == null)
            {
                ViewModel.CollectionView = CollectionViewSource.GetDefaultView(ViewModel.Items);
                ViewModel.CollectionView.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            }

            ViewModel.TestCommand = new SimpleCommand { Command = OnTest };
            ViewModel.Hostname = "<Press 'Test' to start diagnosis...>";
        }
        
        private void OnTest()
        {
            ViewModel.Items.Clear();
            
            ViewModel.Hostname = ViewModel.Hostname.Trim();
            _activeCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _activeCancellationTokenSource.Token;

            Task.Factory.StartNew(() =>
            {
                StartReportingProgress("Obtaining LORRERIX Service");

                Status status = null;
                try
                {
                    // A null service from GetService leaves status null without throwing; only
                    // exceptions reach the catch.
                    status = LORRERIXRuntimeDiagnosticsManager.GetService()?.GetStatus();
                }
                catch (Exception ex)
                {
                    // Passing true makes AddItem run the lambda and add an ERROR row for the
                    // failed query.
                    AddItem(() => new DialogHelper(0, "Error obtaining service status", "When querying for the LORRERIX Service Status an unexpected error has occurred. Error message:\r\n" + ex.Message, null, "ERROR"), "LORRERIX Service Status Query", "LORRERIX Runtime", true);
                }

                // The service counts as accessible only when it reports a non-empty MXS hostname.
                // Otherwise the NTP group is skipped, the RabbitMQ group runs only its
                // buffer-status check, and the placeholder text is shown.
                var serviceIsAccesible = !string.IsNullOrEmpty(status?.MxsStatus?.Hostname);
                ViewModel.Hostname = serviceIsAccesible ? status.MxsStatus.Hostname : "<Cannot obtain the hostname...>";

                // Runtime checks always start, whether or not the status query succeeded.
                HandleLorrerixRuntimeDiagnostics(status, true);
                HandleLorrerixRabbitSettingsDiagnostics(status, serviceIsAccesible, status?.MxsStatus?.Hostname);
                HandleLorrerixNtpDiagnostics(serviceIsAccesible, ViewModel.Hostname);
                HandleUpdaterDiagnostics(serviceIsAccesible, ViewModel.Hostname);
            }, cancellationToken)
                .ContinueWith(_ => { StopReportingProgress(); });            
        }


        #region Tests

        /// <summary>
        /// The checks form chains: each runs only if the one before did not return ERROR, and a
        /// skipped check also returns false. ADS Connectivity and Capabilities pass true, which
        /// starts new chains. For example, an ERROR from CheckServiceInstalled skips State, Data
        /// Collection and Data Consistency, but ADS Connectivity still runs.
        /// </summary>
        private void HandleLorrerixRuntimeDiagnostics(Status status, bool execute)
        {
            execute = AddItem(LORRERIXRuntimeDiagnosticsManager.CheckServiceInstalled, "Service", "LORRERIX - Runtime", execute);
            execute = AddItem(() => LORRERIXRuntimeDiagnosticsManager.CheckServiceRunning(status), "State", "LORRERIX - Runtime", execute);
            execute = AddItem(() => LORRERIXRuntimeDiagnosticsManager.CheckServiceCollectingData(status?.MxsStatus), "Data Collection", "LORRERIX - Runtime", execute);
            execute = AddItem(() => LORRERIXRuntimeDiagnosticsManager.CheckServiceLorrerixRelaodNeeded(status), "Data Consistency", "LORRERIX - Runtime", execute);
            execute = AddItem(LORRERIXRuntimeDiagnosticsManager.CheckAdsConnectivity, "ADS Connectivity", "LORRERIX - Runtime", true);
            execute = AddItem(LORRERIXRuntimeDiagnosticsManager.ValidateAds, "ADS Validation", "LORRERIX - Runtime", execute);
            execute = AddItem(LORRERIXRuntimeDiagnosticsManager.ValidateAdsVersion, "ADS Version", "LORRERIX - Runtime", execute);
            execute = AddItem(LORRERIXRuntimeDiagnosticsManager.CheckHmiVersion, "Capabilities", "LORRERIX - Runtime", true);
            AddItem(LORRERIXRuntimeDiagnosticsManager.CheckHmiEventDataBase, "Event Database", "LORRERIX - Runtime", execute);
        }

        private void HandleLorrerixRabbitSettingsDiagnostics(Status status, bool execute, string hostname)
        {
            execute = AddItem(LORRERIXRabbitSettingsDiagnosticsManager.CheckRabbitSettingsFile, "File", "LORRERIX - RabbitMQ", execute);
            execute = AddItem(() => LORRERIXRabbitSettingsDiagnosticsManager.CheckRabbitSettingsMxs(hostname), "Hostname", "LORRERIX - RabbitMQ", execute);
            execute = AddItem(() => LORRERIXRabbitSettingsDiagnosticsManager.CheckRabbitSettingsBroker(hostname), "Broker", "LORRERIX - RabbitMQ", execute);
            // This passes true, so the buffer check runs even when earlier RabbitMQ checks failed
            // or were skipped.
            execute = AddItem(() => LORRERIXRabbitSettingsDiagnosticsManager.CheckServiceHasUnprocessedMessaged(status?.MxsStatus), "Buffer Status", "LORRERIX - RabbitMQ", true);
        }

        /// <summary>
        /// Only ERROR breaks the chain, so a WARNING from the hostname comparison still lets the
        /// time-performance check run.
        /// </summary>
        private void HandleLorrerixNtpDiagnostics(bool execute, string hostname)
        {
            execute = AddItem(LORRERIXNtpSettingsDiagnosticsManager.CheckNtpRunning, "NTP Service", "LORRERIX - NTP Settings", execute);
            execute = AddItem(()=> LORRERIXNtpSettingsDiagnosticsManager.CheckNtpMxsMismatch(hostname), "NTP and MXS Address", "LORRERIX - NTP Settings", execute);
            execute = AddItem(() => LORRERIXNtpSettingsDiagnosticsManager.CheckNtpTimePerformance(hostname), "NTP Time Performance", "LORRERIX - NTP Settings", execute);
        }

        /// <summary>
        /// The two settings-file checks always run. The service check runs only if the second
        /// settings-file check did not return ERROR.
        /// </summary>
        private void HandleUpdaterDiagnostics(bool execute, string hostname)
        {
            // test status-updater connectivity (settings file)
            execute = AddItem(() => UpdaterDiagnosticsManager.CheckUpdaterConnectivityLocal(false), "Updater Connectivity - (Settings File)", "Updater", true);
            
            // test updater-updater-server connectivity (settings file)
            execute = AddItem(() => UpdaterDiagnosticsManager.CheckUpdaterUpdaterConnectivityLocal(false), "Updater Updater Connectivity\n - (Settings File)", "Updater", true);
            
            // test status-updater connectivity (service)
            execute = AddItem(() => UpdaterDiagnosticsManager.CheckUpdaterConnectivity(hostname, false, false), "Updaters Connectivity - (Service)", "Updater", execute);
        }
        #endregion

        #region GUI

        /// <summary>
        /// When execute is false it returns false without running anything, so a failure carries
        /// down a chain. Otherwise it shows the title as progress, runs the check, turns any
        /// exception into an ERROR result, and returns true for OK, WARNING or INFO.
        /// </summary>
        private bool AddItem(Func<DialogHelper> helper, string title, string group, bool execute)
        {
            if(!execute)
            {
                return false;
            }

            ReportProgress(title);
            DialogHelper result;
            try
            {
                result = helper();                                   // check for connection
            }
            catch (Exception ex)
            {
                result = new DialogHelper(0, "Unexpected error", "An unexpected error has occurred.\r\n" + ex.Message, null, "ERROR");
            }
            var item = DtoFromHelper(result, title, group);                         // create DTO
            // Items backs a WPF collection view, so it is changed through the dispatcher and not
            // directly from the background task.
            View.Dispatcher.Invoke(() => { ViewModel.Items.Add(item); });   // push to view model

            return result.ErrorLevel != "ERROR";
        }

        private DiagnosticsItemDto DtoFromHelper(DialogHelper dh, string title, string group)
        {
            // DetailMessage may be null, but ShortMessage may not, and this Replace runs outside
            // AddItem's try. A double line break followed by a space collapses to one, so
            // "A\r\n\r\n B" becomes "A\r\nB".
            return new DiagnosticsItemDto { DetailedDescription = dh.DetailMessage?.Replace("\r\n\r\n ", "\r\n"), ShortDescription = dh.ShortMessage.Replace("\r\n\r\n ", "\r\n"), ErrorLevel = dh.ErrorLevel, ItemTitle = title, Group = group };
        }

        #endregion

        #region Listeners

        private void StartReportingProgress(string name)
        {
            // This goes through the dispatcher because it is called from the background task.
            View.Dispatcher.Invoke(() => 
            {
                ViewModel.CurrentTaskName = name;
                ViewModel.ProgressVisibility = Visibility.Visible;
            });
        }

        private void ReportProgress(string name)
        {
            ViewModel.IsIndeterminate = true;
            ViewModel.CurrentTaskName = "Running: " + name;
        }

        /// <summary>
        /// Percent 0 switches to an indeterminate bar and a positive value sets the percentage. A
        /// negative value leaves Percent unchanged and the bar determinate.
        /// </summary>
        private void ReportProgress(string name, int percent)
        {
            ViewModel.IsIndeterminate = percent == 0;
            ViewModel.CurrentTaskName = name?? "";
            if (percent > 0)
            {
                ViewModel.Percent = percent;
            }
        }

        /// <summary>
        /// This is called from the continuation, which runs however the test task ended, including
        /// after an exception.
        /// </summary>
        private void StopReportingProgress()
        {
            ViewModel.ProgressVisibility = Visibility.Collapsed;
            ReportProgress("", 0);
        }
        #endregion
    }
}
