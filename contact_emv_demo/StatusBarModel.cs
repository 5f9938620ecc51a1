/*
 * Holds the status bar's state: connection text, task text and whether a task is running.
 */
namespace contact_emv_demo
{
    class StatusBarModel
    {
        /// <summary>
        /// With no arguments the model reports that no device is connected and no task has started,
        /// with no task in progress.
        /// </summary>
        public StatusBarModel(string _connectionStatus = "No device connected",
                               string _taskStatus = "No task started",
                               bool _isTaskInProgress = false)
        {
            connectionStatus  = _connectionStatus;
            taskStatus        = _taskStatus;
            isTaskInProgress  = _isTaskInProgress;
        }

        public string connectionStatus                  { get; set; }
        public string taskStatus                        { get; set; }
        public bool   isTaskInProgress                  { get; set; }
    }
}
