/*
 * Outcome of a process start, stop or restart; None and SUCCESS are the same value, 0, so either
 * means no error.
 */
namespace Agent.Models
{
    public class StartProcessResult
    {
        public ProcessDescriptor ProcessDescriptor { get; set; }
        public StartProcessError Error { get; set; }
        public string ErrorText { get; set; }
    }

    public enum StartProcessError
    {
        SUCCESS = 0,
        None = SUCCESS,
        APP_NOT_FOUND,
        UNKNOWN_ERROR
    }
}
