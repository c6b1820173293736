using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;

internal class PipeServerHost
{
    readonly string m_pipeName = "b59336c8-1faf-4868-8725-79c2b8cfe856";
    static int m_workerCount = 10;

    private Thread m_thread;

    public void Start()
    {
        m_thread = new Thread(WatchWorkers);
        m_thread.Start();
    }

    private void WatchWorkers()
    {
        Thread[] workers = new Thread[m_workerCount];

        for (int i = 0; i < m_workerCount; i++)
        {
            workers[i] = new Thread(ServeClient);
            workers[i].Start();
        }

        Thread.Sleep(200);

        while (true)
        {
            for (int i = 0; i < m_workerCount; i++)
            {
                if (workers[i].Join(50))
                {
                    workers[i] = new Thread(ServeClient);
                    workers[i].Start();
                }
            }
        }
    }

    private void ServeClient()
    {
        try
        {
            NamedPipeServerStream pipeServer;
            if (OperatingSystem.IsWindows())
            {
                PipeSecurity ps = new PipeSecurity();
                ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                pipeServer = NamedPipeServerStreamAcl.Create(m_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Message, PipeOptions.None, 1024, 1024, ps, HandleInheritability.Inheritable);
            }
            else
            {
                pipeServer = new NamedPipeServerStream(m_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly, 1024, 1024);
            }
            using (pipeServer)
            {
                pipeServer.WaitForConnection();
                new CommandDispatcher(new CommandChannel(pipeServer)).Run();
            }
        }
        catch (Exception ex)
        {
            ThreadLogManager.StartDefaultSession().LogError(ex);
            ThreadLogManager.RemoveThreadSession();
            Thread.Sleep(1000);
        }
    }
}
