using DravaZo.Mime;

class NoOpQueue
{
    /// <summary>
    /// Discards the item; nothing is stored.
    /// </summary>
    public static void Submit(MailItem item)
    {
    }

    public static MailItem TakeNext()
    {
        // Always null, even after Submit.
        return null;
    }

    public static MailItem TakeByName(string name)
    {
        // Null for every name.
        return null;
    }
}
