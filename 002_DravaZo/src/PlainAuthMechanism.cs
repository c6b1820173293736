using System;
using System.Text;

internal class PlainAuthMechanism: ITextProcessor
{
    private bool responded = false;
    private string storedUsername = "";
    private string storedPassword = "";
    private string encodedCredentials = "";
    
    public string GetAuthCommand(string username, string password)
    {
        storedUsername = username;
        storedPassword = password;
        byte[] usernameText = Encoding.Default.GetBytes(storedUsername);
        byte[] passwordText = Encoding.Default.GetBytes(storedPassword);
        // The layout is 0, username, 0, password, with an empty authorization identity. For
        // example, "a" and "b" give 00 61 00 62, encoded as "AGEAYg==".
        byte[] array = new byte[usernameText.Length + passwordText.Length + 2];
        Buffer.BlockCopy(usernameText, 0, array, 1, usernameText.Length);
        Buffer.BlockCopy(passwordText, 0, array, 1 + usernameText.Length + 1, passwordText.Length);
        encodedCredentials = Convert.ToBase64String(array);
        
        return string.Format("AUTH PLAIN {0}\r\n", this.encodedCredentials);
    }

    public void Reset()
    {
    }

    /// <summary>
    /// Answers at most one server prompt by resending the same credentials; a second call throws.
    /// </summary>
    public string Encode(string text)
    {
        if (responded) {
            throw new Exception("Invalid sequence for AUTH PLAIN!");
        }
        responded = true;
        return string.Format("{0}\r\n", this.encodedCredentials);
    }
}
