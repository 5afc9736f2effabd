/*
 * Response shape with a success flag and error info; the generic subclass adds a typed data field
 * alongside them.
 */
using System.Diagnostics.CodeAnalysis;

namespace web_core
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class CommonResponseDto
    {
        public bool success;
        public ErrorInfo error;
    }

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class CommonResponseWithDataDto<T> : CommonResponseDto
    {
        public T data;
    }
}
