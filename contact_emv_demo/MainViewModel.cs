/*
 * Drives a contact EMV transaction for the WPF views and holds what they bind to. Reader traffic
 * arrives through IDTechComm.monitor and is parsed into LogMarkup. Results arrive through the
 * IDT_Device callback and are rendered into ResultMarkup. Each result also chooses the next step:
 * authenticate after a successful start, complete with an approval after a go-online request,
 * otherwise finish. Both callbacks run on SDK threads, so every change to a bound property is
 * queued to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using Augusta_emv;
using IDTechSDK;

namespace contact_emv_demo
{
    /// <summary>
    /// Runs a contact EMV transaction and keeps what the views show: the reader traffic (LogMarkup),
    /// the results (ResultMarkup), the terminal's display text and the status bar.
    /// </summary>
    class MainViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        readonly LogParser logParser = new LogParser();
        readonly LogInterpreter logInterpreter = new LogInterpreter();

        FlowDocument _logMarkup;
        FlowDocument _resultMarkup;
        string _displayText = "WELCOME";
        /// <summary>
        /// Built once from the device type at construction; later status bars carry its
        /// connectionStatus forward.
        /// </summary>
        StatusBarModel _statusBar = new StatusBarModel("Reader: " + IDT_Device._deviceType);

        public MainViewModel()
        {
            if (TLVDatabaseModel.TLVDatabase == null)
                TLVDatabaseModel.processCSVFile();

            IDT_Device.setCallback(onReaderEvent);
            IDTechComm.monitor += onReaderTraffic;
        }

        public FlowDocument LogMarkup { get { return _logMarkup; } set { _logMarkup = value; notify("LogMarkup"); } }
        public FlowDocument ResultMarkup { get { return _resultMarkup; } set { _resultMarkup = value; notify("ResultMarkup"); } }
        public string displayText { get { return _displayText; } set { _displayText = value; notify("displayText"); } }
        public StatusBarModel statusBar { get { return _statusBar; } set { _statusBar = value; notify("statusBar"); } }

        public bool isOpenSpecialTagsWindow { get; set; }

        /// <summary>The TVR (tag 95) of the last result that held one.</summary>
        public TLVDataModel lastTVR { get; private set; }

        void notify(string property)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(property));
        }

        // Views and documents belong to the UI thread; the reader's events come from the SDK's threads.
        static void onUIThread(Action action)
        {
            Application.Current.Dispatcher.BeginInvoke(action);
        }

        public void startTransaction(double amount)
        {
            // Set directly, not through onUIThread, because the quickstart button calls this on
            // the UI thread.
            displayText = "INSERT CARD";
            // amount.ToString("0.00") renders 12.5 as "12.50", using the current culture's decimal
            // separator.
            statusBar = new StatusBarModel(statusBar.connectionStatus, "Transaction started: " + amount.ToString("0.00"), true);
            RETURN_CODE rc = IDTech_emv.emv_startTransaction(amount, 0, 2, 0, 30, null, false);
            if (rc != RETURN_CODE.SUCCESS)
                finish("START FAILED", "Start transaction: " + rc);
        }

        void finish(string display, string task)
        {
            onUIThread(() =>
            {
                displayText = display;
                statusBar = new StatusBarModel(statusBar.connectionStatus, task, false);
            });
        }

        void onReaderTraffic(byte[] frame, bool sent)
        {
            if (!IDT_Device.IsEligible(frame))
                return;
            // The line has the shape LogParser reads, for example "12:34:56.789 OUT: 0207...".
            // Sent frames are tagged OUT and received ones IN.
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + (sent ? " OUT: " : " IN: ") + Common.getHexStringFromBytes(frame);
            onUIThread(() =>
            {
                // Parsing runs on the UI thread, so the single LogParser and LogInterpreter are
                // never used by two threads at once. A line that yields no data stream adds
                // nothing to the log.
                LogModel log = logInterpreter.interpret(logParser.parse(line));
                if (log.dataStream == null)
                    return;
                LogMarkup = Renderers.renderLogs(new List<LogModel> { log }, LogMarkup);
            });
        }

        void onReaderEvent(DeviceState state, byte[] data, IDTTransactionData cardData, object emvCallback, RETURN_CODE result)
        {
            // The state is worked out before queueing, so the queued result view and the switch
            // below agree. Without card data the state is UNKNOWN and ends in the default branch.
            Enums.TRANSACTION_STATE transactionState = cardData != null ? Utils.getTransactionStateFromEMVResultCode(cardData.emv_resultCode) : Enums.TRANSACTION_STATE.UNKNOWN;
            // Queued first, so the dispatcher shows the result before the display text for the
            // next step.
            onUIThread(() => showResult(state, cardData, result, transactionState));

            switch (transactionState)
            {
                case Enums.TRANSACTION_STATE.AUTHENTICATE_WAITING:
                    onUIThread(() => displayText = "PLEASE WAIT");
                    // The follow-up call runs on the callback's thread, and its result comes back
                    // as another call to onReaderEvent.
                    IDTech_emv.emv_authenticateTransaction(null);
                    break;
                case Enums.TRANSACTION_STATE.COMPLETE_WAITING:
                    onUIThread(() => displayText = "AUTHORIZING");
                    // the demo has no host: it authorises with response code "00"
                    IDTech_emv.emv_completeTransaction(false, Common.getByteArray("3030"), null, null, null);
                    break;
                case Enums.TRANSACTION_STATE.COMPLETED:
                    // For example, EMV_RESULT_CODE_DECLINED_OFFLINE becomes "DECLINED OFFLINE" on
                    // the display.
                    finish(cardData.emv_resultCode.ToString().Replace("EMV_RESULT_CODE_", "").Replace('_', ' '), "Transaction completed");
                    break;
                default:
                    // Covers UNKNOWN states; with no card data the RETURN_CODE is shown in place
                    // of an EMV result code.
                    finish(state.ToString(), "Transaction ended: " + (cardData != null ? cardData.emv_resultCode.ToString() : result.ToString()));
                    break;
            }
        }

        void showResult(DeviceState state, IDTTransactionData cardData, RETURN_CODE result, Enums.TRANSACTION_STATE transactionState)
        {
            List<ResultTextModel> results = new List<ResultTextModel>
            {
                new ResultTextModel(DateTime.Now.ToString("HH:mm:ss.fff") + " " + state, _isBold: true),
                new ResultTextModel("Result code: " + (cardData != null ? cardData.emv_resultCode.ToString() : result.ToString())),
                new ResultTextModel("Transaction state: " + transactionState),
            };
            // The document is passed through each render call and assigned to ResultMarkup only
            // once at the end, so the views get one change notice per result.
            FlowDocument markup = Renderers.renderResults(results, ResultMarkup);

            Dictionary<string, string> tags = cardData != null && cardData.emv_unencryptedTags != null ? Common.processTLVUnencrypted(cardData.emv_unencryptedTags) : null;
            if (tags != null && tags.Count > 0)
            {
                string tvr;
                if (tags.TryGetValue("95", out tvr))
                    lastTVR = new TLVDataModel(Common.getByteArray("95").ToList(), new List<byte> { (byte)(tvr.Length / 2) }, Common.getByteArray(tvr).ToList());
                markup = Renderers.renderTLVTable(tags, false, null, markup);
            }

            Dictionary<string, string> encryptedTags = cardData != null && cardData.emv_encryptedTags != null ? Common.processTLVUnencrypted(cardData.emv_encryptedTags) : null;
            if (encryptedTags != null && encryptedTags.Count > 0)
            {
                Dictionary<Enums.ENCRYPTION_SETTINGS, string> settings = new Dictionary<Enums.ENCRYPTION_SETTINGS, string>();
                // Only the encryption type and, when present, the KSN are filled in; DATA and
                // KEY_MODE stay unset.
                settings[Enums.ENCRYPTION_SETTINGS.ENCRYPTION_TYPE] = cardData.captureEncryptType.ToString();
                if (cardData.msr_KSN != null)
                    settings[Enums.ENCRYPTION_SETTINGS.KSN] = Common.getHexStringFromBytes(cardData.msr_KSN);
                markup = Renderers.renderTLVTable(encryptedTags, true, settings, markup);
            }

            ResultMarkup = markup;
        }
    }
}
