/*
 * Measures bulk journal insertion. It generates 500,000 synthetic mail items in memory and times
 * that generation, then times a single JournalStore.InsertMails call for all of them.
 * JournalStore.Initialize runs first so the store is ready before the insert, and the run ends by
 * waiting for Enter.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using DravaZo.Mime;
using DravaZo.Log;
using System.Net;

class MailBenchmark
{
    public static void RunBenchmark()
    {
        JournalStore.Initialize();
        var sw = new Stopwatch();
        sw.Start();
        var count = 500000;
        // Ids run from start+1 to start+count, i.e. 3000001 through 3500000, while index maps them
        // to array slots 0 through 499999.
        var start = 3000000;
        var mailItemList = new MailItem[count];
        var recipientList = new EnvelopeRecipient[count];
        int index = 0;
        for( var i = start; i < start + count; i++ )
        {
            var mailItem = CreateMailItem( i + 1 );
            mailItemList[index] = mailItem;
            // The parallel recipient array holds each item's single recipient at the same index as
            // its mail item.
            recipientList[index] = mailItem.Recipients[0];
            index++;
            // This write is inside the first timed interval, so the printed creation time includes
            // console output.
            Console.WriteLine( "{0} created!", i + 1 );
        }
        sw.Stop();
        Console.WriteLine( sw.Elapsed.ToString() );
        sw.Restart();
        JournalStore.InsertMails( mailItemList, recipientList );
        sw.Stop();
        Console.WriteLine( sw.Elapsed.ToString() );
        Console.WriteLine( "Press enter to continue;" );
        Console.ReadLine();
    }

    private static MailItem CreateMailItem( int id )
    {
        var mailItem = new MailItem
                       {
                           MailId = id,
                           MessageId = Guid.NewGuid().ToString(),
                           ReceivedTime = DateTime.UtcNow,
                           Size = 3686400L,
                       };
        var x = (char)((id % 26) + 65);
        var y = (char)(((id + 10) % 26) + 65);
        var z = (char)(((id + 21) % 26) + 65);
        mailItem.Subject = x + " subject";
        mailItem.ReturnPath = new RoutingAddress( y + "base@sender.example" );
        var recipient = new EnvelopeRecipient();
        recipient.Address = new RoutingAddress( z + "recipient@mail.example" );
        mailItem.Recipients.Add( recipient );
        recipient.RecipientId = id;
        mailItem.OriginatingDomain = "Helo.domain";
        mailItem.Authenticator = "ip:127.0.0.1";
        mailItem.OriginatingEndpoint = new IPEndPoint( IPAddress.Parse( "127.0.0.1" ), 3848 );
        return mailItem;
    }
}
