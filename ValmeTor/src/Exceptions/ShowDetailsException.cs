/*
 * Exception that carries a message plus an array of detail strings in a public field.
 */
namespace ValmeTor.Exceptions;

[Serializable]
public class ShowDetailsException:Exception {
    public ShowDetailsException(string message, string[] details) : base(message) {
        Details = details;
    }

    public string[] Details;
}
