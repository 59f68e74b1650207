using CoreLib.Exceptions;

using ValmeTor.Exceptions;

using R = ValmeTor.Resources.Language.Resources;

namespace ValmeTor.Tests;

/// <summary>
/// The messages the launcher's progress dialogs show for a failure (ExceptionsHelper.GetFriendlyError).
/// </summary>
public class StartTests
{
    [Fact]
    public void Known_errors_get_their_message()
    {
        Assert.Equal(R.Err_File_Format_Invalid, new InvalidDataException().GetFriendlyError());
        // The port name is taken from the exception message and formatted into the resource text
        // with its quotes and spaces.
        Assert.Equal(string.Format(R.Err_Open_Port_Denied, " 'COM3' "),
            new UnauthorizedAccessException("Access to the path 'COM3' is denied.").GetFriendlyError());
    }

    [Fact]
    public void Verify_errors_show_their_name_and_text()
    {
        // A VerifyException's name and text are joined with one space.
        Assert.Equal("Port busy", new VerifyException("Port", "busy").GetFriendlyError());
        // Without a name only the text is shown, and the default message is ignored.
        Assert.Equal("busy", new VerifyException("busy").GetFriendlyError("default"));
    }

    [Fact]
    public void Other_errors_fall_back_to_the_default_or_failed()
    {
        Assert.Equal("default", new Exception("raw").GetFriendlyError("default"));
        // With no default given, the generic failure message is used.
        Assert.Equal(R.Msg_Failed, new Exception("raw").GetFriendlyError());
    }
}
