using CallbackFS;
using Xunit;

public class CallbackFSTests
{
    // The driver reports its failures as ECBFSError; a caller reads the code and the message.
    [Fact]
    public void ErrorReportsCodeAndMessage()
    {
        var error = new ECBFSError("Storage is Not Active", 21);
        Assert.Equal(21, error.ErrorCode);
        Assert.Equal(21, error.DecodeException());
        Assert.Equal("Storage is Not Active", error.ToString());

        var zero = new ECBFSError("no code", 0);
        Assert.Equal(-1, zero.DecodeException());
        Assert.Equal(0, zero.NativeErrorCode);
        Assert.Equal(1359, new ECBFSError("message only").NativeErrorCode);
    }
}
