// Stand-in for SyneZo.Core, the maker's core library that no registry serves: only the members
// this project calls.
namespace SyneZo.Core.Interfaces
{
    public interface ICanLog
    {
        void Info(string message);
        void CanInfo(string message);
        void CanError(string message, Exception? exception);
    }
}

namespace SyneZo.Core.Models
{
    /// <summary>
    /// The result of an operation: success with a message, or failure with its exception.
    /// </summary>
    public class BaseResponse
    {
        public bool IsSuccess { get; }
        public string Message { get; }
        public Exception? Exception { get; }

        public BaseResponse(string message)
        {
            IsSuccess = true;
            Message = message;
        }

        public BaseResponse(Exception exception, string message)
        {
            Exception = exception;
            Message = message;
        }
    }
}
