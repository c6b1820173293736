using System;
using DravaZo.Domain;
using ZalnoNix;
using DravaZo.User;

// Connects to a running DravaZo server over its pipe, lists and creates an accepted domain, lists users.
class Program
{
    static int Main(string[] args)
    {
        string domain = args.Length > 0 ? args[0] : "example.test";
        var connection = new ServerConnection();
        try
        {
            connection.Connect();
        }
        catch (TimeoutException)
        {
            Console.WriteLine("The DravaZo server is not running (start it with: dotnet run --project 002_DravaZo -- /s).");
            return 1;
        }

        var domains = new AcceptedDomainCollection(connection);
        domains.ExecuteQuery();
        foreach (var d in domains)
            Console.WriteLine("Accepted domain: " + d.Domain);

        try
        {
            domains.Create(new AcceptedDomain { Domain = domain, IsEnabled = true });
            Console.WriteLine("Created accepted domain: " + domains.Get(domain).Domain);
        }
        catch (Exception ex)
        {
            // the server's own message, e.g. when the domain exists already
            Console.WriteLine("Server refused: " + ex.Message);
        }

        var users = new UserCollection(connection);
        users.ExecuteQuery("", 0, 100);
        foreach (var u in users)
            Console.WriteLine("User: " + u.User);

        connection.Disconnect();
        return 0;
    }
}
