/*
 * Sends one message to a fixed SMTP host through an asynchronous session, waits for the first send
 * to finish, then prints a success or failure line for each recipient. CreateServer and
 * CreateMailItem build the two inputs. Sessions, mails and tasks are filled in the same order as
 * parallel lists, so the position Task.WaitAny returns also selects the matching session and mail.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DravaZo.Mime;
using DravaZo.Outbound;

internal class OutboundDemo
{
    public static void RunDemo()
    {
        OutboundServer server = CreateServer("mail.example", null, null);
        server.Port = 25;
        server.TimeoutInSeconds = 30;
        server.HeloDomain = "helo.example";

        var tasks = new List<Task>();
        var sessions = new List<SmtpSession2>();
        var mails = new List<MailItem>();
        int submitted = 0;

        for (int i = 0; i < 1; i++)
        {
            var session = new SmtpSession2(null);
            MailItem mail = CreateMailItem("test", "test");
            Task task = session.SendToServerAsync(server, mail);
            tasks.Add(task);
            // Tags are numbered from 1 and are set only after the send has already been started.
            session.Tag = submitted + 1;
            mail.Tag = submitted + 1;
            submitted++;
            sessions.Add(session);
            mails.Add(mail);
            Console.WriteLine(string.Format("Task {0} submitted", i + 1));
        }

        int completed = 0;

        if (tasks.Count > 0)
        {
            int index = Task.WaitAny(tasks.ToArray());
            sessions[index].Disconnect();
            PrintResults(sessions[index], mails[index]);
            completed++;
            Console.WriteLine(string.Format("Task {0}/{1} completed", sessions[index].Tag, completed));
        }
    }

    private static void PrintResults(SmtpSession2 session, MailItem mail)
    {
        foreach (RecipientSmtpResult result in session.RecipientResults)
        {
            Console.WriteLine(new string('=', 76));
            Console.WriteLine(string.Format("{0} was sent to {1}", result.Recipient.Address.ToString(), session.CurrentServer.Server));
        }

        foreach (RecipientSmtpResult result in session.FailedRecipientResults)
        {
            Console.WriteLine(new string('=', 76));
            Console.WriteLine(string.Format("{0} was not sent due to {1}, server={2}", result.Recipient.Address.ToString(), result.Response.Message.Trim(), session.CurrentServer.Server));
        }
    }

    public static MailItem CreateMailItem(string from, string recipients)
    {
        var mail = new MailItem();
        mail.ReturnPath = new RoutingAddress(from);

        // Recipients are split on commas and trimmed, so "a, b" yields two addresses "a" and "b";
        // every piece, empty or not, is passed to RoutingAddress.
        foreach (string recipient in recipients.Split(new char[] { ',' }))
        {
            mail.Recipients.Add(new RoutingAddress(recipient.Trim()));
        }

        return mail;
    }

    public static OutboundServer CreateServer(string host, string user, string password)
    {
        var server = new OutboundServer();

        // A null or empty host turns on DNS MX lookup and leaves the other fields at their
        // defaults. Otherwise the given host is used, and authentication is required only when
        // both user and password are non-empty.
        if (string.IsNullOrEmpty(host))
        {
            server.UseDnsMx = true;
        }
        else
        {
            server.Server = host;
            server.RequireAuth = !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password);
            server.User = user;
            server.Password = password;
            server.UseDnsMx = false;
        }

        return server;
    }
}
