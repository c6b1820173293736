/*
 * Accumulates a per-session text log in an in-memory stream and can echo every write to the
 * console. Each public Log* call goes through Log, which stamps the entry with the current time
 * (local or UTC, per JournalStore.UseLocalTime) and a type tag. Log then hands the entry to
 * WriteData, the one place that checks enabled and appends UTF-8 bytes. A date header and
 * separator are written at construction. Hold suppresses writes until Resume, Reset empties the
 * buffer, and callers read the accumulated bytes through Result.
 */
using System;
using System.IO;
using System.Text;
using DravaZo.Extension;
using DravaZo.Log;

class SmtpSessionLogger
{
    int index;
    bool wroteHeader;
    bool hasError;
    bool hasWarning;
    bool consoleLogEnabled;
    bool printThreadId;
    LogLevel minLogLevel;
    /// <summary>
    /// All log output stays here until Close; Result copies it out and Reset truncates it.
    /// </summary>
    MemoryStream stream = new MemoryStream();
    /// <summary>
    /// Checked by both Log and WriteData; while false, writes are dropped rather than buffered, so
    /// output produced during Hold is lost, not deferred.
    /// </summary>
    public bool enabled = true;
    string applicationName = string.Empty;

    public bool HasError
    {
        get
        {
            return hasError;
        }
        private set
        {
            hasError = value;
        }
    }

    public bool HasWarning
    {
        get
        {
            return hasWarning;
        }
        private set
        {
            hasWarning = value;
        }
    }

    public bool ConsoleLogEnabled
    {
        get
        {
            return consoleLogEnabled;
        }
        set
        {
            consoleLogEnabled = value;
        }
    }

    public bool PrintThreadId
    {
        get
        {
            return printThreadId;
        }
        set
        {
            printThreadId = value;
        }
    }

    public LogLevel MinLogLevel
    {
        get
        {
            return minLogLevel;
        }
        set
        {
            minLogLevel = value;
        }
    }

    public SmtpSessionLogger( int index )
    {
        this.index = index;
        // wroteHeader is still false at this point, so each new logger starts with the date header
        // and a separator.
        if( !wroteHeader )
            WriteHeader();
    }

    public void Close()
    {
        stream.Close();
    }

    public void Reset()
    {
        // Rewinds and truncates so later writes start at offset zero; wroteHeader stays true, so
        // the date header is not written again after a reset.
        stream.Seek( 0, System.IO.SeekOrigin.Begin );
        stream.SetLength( 0 );
    }

    public void Hold()
    {
        enabled = false;
    }

    public void Resume()
    {
        // A logger that is not held returns here unchanged.
        if( enabled )
            return;
        enabled = true;
        if( !wroteHeader )
            WriteHeader();
    }

    public void LogComment( string comment )
    {
        Log( "LC", comment );
    }

    public void LogSend( string send )
    {
        Log( "LS", send );
    }

    public void LogReceive( string receive )
    {
        Log( "RC", receive );
    }

    public void LogResponse( string response )
    {
        Log( "RS", response );
    }

    public void LogDebug( string debug )
    {
        Log( "Verbose", debug );
    }

    public void LogInfo( string info )
    {
        Log( "Info", info );
    }

    public void LogWarning( string warning )
    {
        HasWarning = true;
        Log( "Warning", warning );
    }

    public void LogBinaryData( byte[] buffer )
    {
        // The raw bytes are framed by separators and written as-is; the CRLF makes the closing
        // separator start on its own line even if the data lacks a trailing newline.
        WriteSeparator( 76 );
        WriteData( buffer );
        WriteData( new byte[] { 13, 10 } );
        WriteSeparator( 76 );
    }

    public void LogError( Exception ex )
    {
        // The exception is logged twice: its message as a one-line Error entry, then the full
        // ToString (stack trace included) as an Info block.
        hasError = true;
        Log( "Error", ex.Message );
        Log( "Info", ex.ToString() );
    }

    public void LogError( string error )
    {
        hasError = true;
        Log( "Error", error );
    }

    void WriteHeader()
    {
        var header = string.Format(
            "#Date: {0}\r\n",
            JournalStore.UseLocalTime ? DateTimeExtenstions.Rfc822LocalNow() : DateTimeExtenstions.Rfc822UtcNow()
        );
        WriteData( header );
        WriteSeparator( 76 );
        wroteHeader = true;
    }

    public void LogSeparator()
    {
        WriteSeparator( 76 );
    }

    public void LogLineBreak()
    {
        WriteData( "\r\n" );
    }

    void WriteSeparator( int length = 76 )
    {
        var header = new string( '=', length );
        WriteData( header );
        WriteData( "\r\n" );
    }

    void Log( string type, string data )
    {
        if( !enabled )
            return;
        // Null data becomes empty so the Trim below cannot throw.
        if( data == null )
            data = string.Empty;
        var now = JournalStore.UseLocalTime ? DateTime.Now : DateTime.UtcNow;
        var log = string.Format( "[{0}", DateTimeExtenstions.ToTms( now ) );
        var sb = new StringBuilder();
        sb.Append( log );
        sb.Append( ":" );
        sb.Append( type );
        // Info entries are multi-line blocks: the tag line ends, the data is appended untrimmed,
        // and a [/Info] line closes it. Other types put trimmed data on the tag line, e.g.
        // LogSend(" EHLO x ") yields "[<time>:LS] EHLO x" followed by CRLF.
        if( string.Compare( type, "Info", true ) == 0 )
            sb.Append( "]\r\n" );
        else
            sb.Append( "] " );
        if( string.Compare( type, "Info", true ) == 0 )
        {
            sb.Append( data );
            sb.Append( "[/Info]\r\n" );
        }
        else
        {
            sb.Append( data.Trim() );
            sb.Append( "\r\n" );
        }
        WriteData( Encoding.UTF8.GetBytes( sb.ToString() ) );
    }

    void WriteData( string data )
    {
        WriteData( Encoding.UTF8.GetBytes( data ) );
    }

    void WriteData( byte[] buffer )
    {
        if( !enabled )
            return;
        // The console echo decodes the same bytes that were stored, so binary data from
        // LogBinaryData is printed as UTF-8 text.
        stream.Write( buffer, 0, buffer.Length );
        if( ConsoleLogEnabled )
            Console.Write( Encoding.UTF8.GetString( buffer ) );
    }

    public byte[] Result
    {
        get
        {
            // ToArray returns a copy of everything written since construction or the last Reset,
            // so reading Result does not consume the log.
            return stream.ToArray();
        }
    }

    public string ApplicationName
    {
        get
        {
            return applicationName;
        }
        set
        {
            applicationName = value;
        }
    }

    public int Index
    {
        get
        {
            return index;
        }
    }

    public bool NeedSession { get; set; }
    /// <summary>
    /// Warnings alone do not mark the session as changed; only an error or an explicit NeedSession
    /// does.
    /// </summary>
    public bool IsChanged => HasError || NeedSession;
    public bool WriteToFile { get; set; } = true;
}
