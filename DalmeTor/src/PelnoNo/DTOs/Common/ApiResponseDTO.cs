namespace PelnoNo.DTOs.Common
{
    /// <summary>
    /// The envelope every service and controller answers with: Success, a message, and the data.
    /// </summary>
    public class ApiResponseDTO<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public T? Data { get; set; }

        public static ApiResponseDTO<T> Ok(T data, string message = "Success") =>
            new() { Success = true, Message = message, Data = data };

        public static ApiResponseDTO<T> Error(string message) =>
            new() { Success = false, Message = message };

        public static ApiResponseDTO<T> Fail(string message) => Error(message);
    }
}
