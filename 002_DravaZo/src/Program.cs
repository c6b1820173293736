/*
 * Entry point: fixes the culture to en-US and uses a named system mutex so only one instance runs.
 * It then starts the server only when the first argument is "/s", or "/t" for test mode.
 * Afterwards it releases the mutex and forces the process to exit.
 */
using System;
using System.Globalization;
using System.Threading;

class Program
{
    /// <summary>
    /// Each process asks for initial ownership. Only the first instance gets it, so WaitOne with a
    /// zero timeout fails at once in any later one.
    /// </summary>
    static Mutex mtx = new Mutex(true, "{CA5E0001-98C2-4CF2-BCED-7CAFBD582948}");

    static int startServer(string[] args)
    {
        // With no arguments, or an unrecognized first argument, the method returns without
        // starting anything. The comparisons are case-sensitive, so "/S" is rejected.
        if (args.Length < 1)
        {
            return 0;
        }

        // only "/s" (server) and "/t" (test) are accepted
        if (string.Compare(args[0].Trim(), "/s", false) != 0 && string.Compare(args[0].Trim(), "/t", false) != 0)
        {
            return 0;
        }

        // set runmode
        if (string.Compare(args[0].Trim(), "/t", false) == 0)
        {
            ServerHost.IsTestMode = true;
        }

        // The order matters: LogServerStart opens the logging session that InitializeServices and
        // RunServer read through CurrentSession.
        ServerHost.LogServerStart();
        ServerHost.InitializeServices();
        ServerHost.RunServer();

        return 0;
    }

    static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CreateSpecificCulture("en-US");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CreateSpecificCulture("en-US");

        // console only runs once
        if (!mtx.WaitOne(TimeSpan.Zero, true))
        {
            System.Console.WriteLine("There is an existed instance running, return!");
            return 0;
        }

        try
        {
            // RunServer loops forever, so this call returns only for rejected arguments or after
            // an exception, which is printed.
            startServer(args);
        }
        catch (Exception e)
        {
            System.Console.WriteLine(e.Message);
        }

        mtx.ReleaseMutex();

        // Exit ends the process even while foreground worker threads, such as the DKIM dispatcher
        // thread, are still running.
        Environment.Exit(0);

        return 0;
    }
}
