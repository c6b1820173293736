using System;
using System.Text;

/// <summary>
/// Sends the username, then the password, each base64 on its own line. The server's challenge text
/// passed to Encode is ignored.
/// </summary>
internal class LoginAuthMechanism : ITextProcessor
{
    private bool usernameSent = false;
    private bool passwordSent = false;
    private string storedUsername = "";
    private string storedPassword = "";
    public string GetAuthCommand(string username, string password)
    {
        storedUsername = username;
        storedPassword = password;
        
        return "AUTH LOGIN\r\n";
    }

    /// <summary>
    /// Does not clear the sent flags, so an instance serves a single exchange.
    /// </summary>
    public void Reset()
    {
    }

    public string Encode(string text)
    {
        if (!usernameSent) {
            byte[] usernameByts = Encoding.Default.GetBytes(storedUsername);
            usernameSent = true;
            return string.Format("{0}\r\n", Convert.ToBase64String(usernameByts));
        }
        if (!passwordSent) {
            byte[] passwordBytes = Encoding.Default.GetBytes(storedPassword);
            passwordSent = true;
            return string.Format("{0}\r\n", Convert.ToBase64String(passwordBytes));
        }
        throw new Exception("Invalid sequence for AUTH LOGIN!");
    }
}
