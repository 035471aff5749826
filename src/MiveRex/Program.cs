/*
 * Runs as a helper process that takes commands from a parent process through a named shared-memory
 * map and three named events, and runs each command on the thread pool. Main reads fifteen
 * positional arguments, creates the map and the events, writes a "GO" handshake and then loops.
 * Each incoming signal brings either a work request or a RETCODE query. A work request gets a
 * fresh random key and is queued to ProcessReq; a RETCODE query is answered from m_returnValues.
 * ProcessReq splits the verb from its arguments, dispatches to handlers for charts, PDF or JPEG
 * capture, sound playback, ESX host queries and others, and stores each result under its key.
 * Timers and the parent's exit drive shutdown through StartShutdown, and the loop keeps serving
 * until no queued request remains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using EvoPdf;
using System.Drawing.Imaging;
using System.Text;
using System.Threading;
using MiveRex.MMF;
using System.Diagnostics;
using Microsoft.Win32;


using NAudio.CoreAudioApi;
using NAudio.Wave;

using VMWareClient;
using CommandLine.Utility;

namespace MiveRex
{
  /// <summary>
  /// All state lives in static fields, so handlers running on pool threads share the caches below
  /// and guard each one with a lock on the dictionary itself.
  /// </summary>
  class Program
  {
    #region Version History

    /// <summary>
    /// Stored by ProcessReq as a request's result whenever parsing or the handler throws.
    /// </summary>
    private const uint EXCEPTION_RET_CODE = 0xFFFE1C7B;
    #endregion // Version History

    #region Members
    /// <summary>
    /// Shared-memory map created in Main with the size and name given on the command line;
    /// m_dataStream is a view over its whole length, used both for request text and for the 4-byte
    /// replies at offset 0.
    /// </summary>
    static MemoryMappedFile m_mmf = new MemoryMappedFile();
    public static MapViewStream m_dataStream = null;
    /// <summary>
    /// Cleared only by StartShutdown; once false, Main stops accepting work but keeps looping while
    /// inProgressRequests is above zero.
    /// </summary>
    static bool bKeepRunning = true;
    /// <summary>
    /// Named event the parent can wait on; StartShutdown sets it once and then nulls the field, so
    /// later timer ticks do not signal again.
    /// </summary>
    static System.Threading.EventWaitHandle shuttingDownNotification = null;


    /// <summary>
    /// Count of requests queued but not yet finished, changed only through Interlocked; Main
    /// increments before queuing and ProcessReq decrements as its last step.
    /// </summary>
    static int inProgressRequests = 0;

    /// <summary>
    /// Keyed by upper-cased URL plus output extension, so concurrent PDF or JPEG requests for the
    /// same output wait for one generation and can reuse its file for 15 seconds.
    /// </summary>
    static private Dictionary<string, ReportStatus> m_pdfInProgress = new Dictionary<string, ReportStatus>();

    /// <summary>
    /// Maps each key handed to the parent to its result: 0xFFFFFFFF while the request still runs,
    /// then the handler's return value or EXCEPTION_RET_CODE. RETCODE queries read it from the main
    /// loop and pool threads write it, so every access locks the dictionary.
    /// </summary>
    static private Dictionary<UInt32, UInt32> m_returnValues = new Dictionary<uint, uint>();
    /// <summary>
    /// Connected ESX hosts cached by the CID argument. A handler removes its entry while using it,
    /// so two requests for the same CID never share one host object, and puts it back afterwards
    /// unless another request already has.
    /// </summary>
    static private Dictionary<UInt32, VMWareHost> m_esxHostMap = new Dictionary<uint, VMWareHost>();

    /// <summary>
    /// Set only when the ninth argument is exactly "D"; passed on to the PowerShell handlers.
    /// </summary>
    static bool bDebugging = false;
    #endregion // Members

    #region Event Handlers
    /// <summary>
    /// Fires 15 minutes after start and begins the graceful shutdown, so queued requests still
    /// finish while new work requests are passed on; later ticks only clear bKeepRunning again
    /// because the notification is already null.
    /// </summary>
    private static void opTimeout_Elapsed( object sender, System.Timers.ElapsedEventArgs e )
    {
      ReqRespDNClient.Request.RecordErrMsg( "MiveRex", "Timed out -- trying to shut down" );
      StartShutdown( false );
    }
    /// <summary>
    /// Fires after killPHAfterMinutes and ends the process at once, without waiting for queued
    /// requests.
    /// </summary>
    private static void forceShutdownTimer_Elapsed( object sender, System.Timers.ElapsedEventArgs e )
    {
      ReqRespDNClient.Request.RecordErrMsg( "MiveRex", "Final time out -- forcing shut down" );
      StartShutdown( true );
    }
    /// <summary>
    /// Every two minutes sends command 32 with an empty body through the request client; the
    /// response text and result code are discarded.
    /// </summary>
    private static void sessionKeepAlive_Elapsed( object sender, System.Timers.ElapsedEventArgs e )
    {
      ReqRespDNClient.Request r = new ReqRespDNClient.Request();
      String rsp = String.Empty;
      ReqRespDNClient.Request.rrCode lastRC = ReqRespDNClient.Request.rrCode.rcOk;
      r.SendRequest( 32u, "", ref rsp, ref lastRC, true, "sessionKeepAlive_Elapsed" );
    }
    /// <summary>
    /// Raised only because Main enables events on the parent's Process object; a parent exit ends
    /// this process immediately.
    /// </summary>
    private static void parentProcess_Exited( object sender, EventArgs e )
    {
      ReqRespDNClient.Request.RecordErrMsg( "MiveRex", "Parent shutdown -- shutting down NOW" );
      StartShutdown( true );
    }
    /// <summary>
    /// With bFastShutdown false this only flags the main loop to stop taking work; with true it
    /// exits with code 1 right after signalling the parent.
    /// </summary>
    private static void StartShutdown( bool bFastShutdown )
    {
      if ( null != shuttingDownNotification )
        // Tell the parent application MiveRex is shutting down
        shuttingDownNotification.Set();

      // Nulled so the notification is raised at most once, whichever caller comes first.
      shuttingDownNotification = null;
      // Main's loop rechecks this flag at least every 5 seconds, because its wait on the incoming
      // event times out.
      bKeepRunning = false;

      if ( bFastShutdown )
        // Force shutdown now (do not wait for requests in process) so Process.Kill()
        // of the MiveRex application is not issued by the parent process.  This prevents
        // a .NET 4 bug where the process.HasExited flag is erroneously set and the
        // app gets killed again when it does not need to be.
        Environment.Exit( 1 );
    }
    #endregion // Event Handlers

    /// <summary>
    /// Argument order: 0 host, 1 port, 2 map size in bytes, 3 map name, 4 incoming event, 5
    /// outgoing event, 6 shutdown event, 7 parent process id, 8 debug flag, 9 log path, 10 max log
    /// size, 11 max connections, 12 force-kill minutes, 13 and 14 alternate API host and port. With
    /// fewer than fifteen arguments the indexing throws before any setup is done.
    /// </summary>
    static void Main( string[] args )
    {
      // Start time for the sLogLine stamps; each stamp keeps only the Seconds part of the elapsed
      // time, so an elapsed 65 seconds would show as 5.
      DateTime dt = System.DateTime.Now;

      String sLogLine = "";
      sLogLine += String.Format( "TS:{0} ", ( System.DateTime.Now - dt ).Seconds );
      ReqRespDNClient.Request.EnableExceptionHandling();

      sLogLine += String.Format( "EEH:{0} ", ( System.DateTime.Now - dt ).Seconds );
      // Process-wide HTTP settings for every later web request: idle connections never time out,
      // server certificates go through the request client's validator, and the Expect:
      // 100-continue round trip and the Nagle delay are turned off.
      ServicePointManager.MaxServicePointIdleTime = -1;
      ServicePointManager.ServerCertificateValidationCallback = ReqRespDNClient.Request.ValidateServerCertificate;
      ServicePointManager.Expect100Continue = false;
      ServicePointManager.UseNagleAlgorithm = false;

      sLogLine += String.Format( "SPM:{0} ", ( System.DateTime.Now - dt ).Seconds );
      // Host and port are stored on the request client, which the handlers and the keep-alive
      // timer use for every later server call.
      ReqRespDNClient.Request.sHostServer = args[0];
      ReqRespDNClient.Request.sPort = Convert.ToUInt16( args[1] );
      UInt32 mapSize = Convert.ToUInt32( args[2] );
      string mapName = args[3];
      string incomingEventName = args[4];
      string outgoingEventName = args[5];
      string shutdownEventName = args[6];
      Int32 parentProcessId = Convert.ToInt32( args[7] );
      string debugFlag = args[8];

      if ( debugFlag == "D" )
        bDebugging = true;

      ReqRespDNClient.Request.sLogFilePath = args[9];
      // TryParse leaves zero on failure, so a missing or non-numeric value also falls back to the
      // 20,000,000 default below.
      Int32.TryParse( args[10], out ReqRespDNClient.Request.sMaxLogFileSize );

      if ( 0 == ReqRespDNClient.Request.sMaxLogFileSize )
        ReqRespDNClient.Request.sMaxLogFileSize = 20000000;

      UInt32 maxConnections = Convert.ToUInt32( args[11] );
      UInt32 killPHAfterMinutes = Convert.ToUInt32( args[12] );
      ReqRespDNClient.Request.sAlternateAPIHostServer = args[13];
      ReqRespDNClient.Request.sAlternateAPIHostPort = Convert.ToUInt16( args[14] );
      // Zero selects the defaults: 20 pool threads and a 30-minute force-kill.
      if ( 0 == maxConnections )
        maxConnections = 20;
      if ( 0 == killPHAfterMinutes )
        killPHAfterMinutes = 30;

      // Caps both worker and I/O pool threads at maxConnections, which bounds how many ProcessReq
      // calls run at once; further requests wait in the pool queue.
      ThreadPool.SetMaxThreads( (int)maxConnections, (int)maxConnections );
      sLogLine += String.Format( "maxT:{0} kTM:{1} ", maxConnections, killPHAfterMinutes );

      // Main operation should fit inside one 15-minute window, after which the helper will quit.
      System.Timers.Timer opTimeout = null;
      // 900000 ms is 15 minutes.
      opTimeout = new System.Timers.Timer( 900000 );
      opTimeout.Elapsed += new System.Timers.ElapsedEventHandler( opTimeout_Elapsed );
      opTimeout.Start();
      // Final timeout -- Allow a user-defined maximum time to shut down, and then stop it by force
      System.Timers.Timer forceShutdownTimer = null;
      // Minutes are turned into milliseconds in unsigned arithmetic; the default 30 gives 30 × 60
      // × 1000 = 1,800,000 ms.
      forceShutdownTimer = new System.Timers.Timer( killPHAfterMinutes * 60u * 1000u );
      forceShutdownTimer.Elapsed += new System.Timers.ElapsedEventHandler( forceShutdownTimer_Elapsed );
      forceShutdownTimer.Start();

      // 120000 ms, so the keep-alive fires every 2 minutes.
      System.Timers.Timer sessionKeepAlive = new System.Timers.Timer( 120000 );
      sessionKeepAlive.Elapsed += new System.Timers.ElapsedEventHandler( sessionKeepAlive_Elapsed );
      sessionKeepAlive.Start();

      sLogLine += String.Format( "PCL:{0} ", ( System.DateTime.Now - dt ).Seconds );

      ReqRespDNClient.Request.RecordErrMsg( "Helper", String.Format( "Helper starting up - {0}, ver={1}, log={2}", incomingEventName, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version, sLogLine ) );

      // The map and its view are created before the handshake is written, and the same view is
      // reused for every later request and reply.
      m_mmf.Create( mapSize, mapName );
      m_dataStream = m_mmf.MapView( MapAccess.FileMapAllAccess, 0, mapSize );

      // These are auto-reset events, so each Set wakes a single waiter; that is what lets the loop
      // pass a request on to another helper waiting on the same name. The incoming event starts
      // clear, so the loop first blocks until the parent signals.
      EventWaitHandle incoming_alert = new EventWaitHandle( false, System.Threading.EventResetMode.AutoReset, incomingEventName );
      EventWaitHandle outgoing_alert = new EventWaitHandle( true, System.Threading.EventResetMode.AutoReset, outgoingEventName );
      shuttingDownNotification = new EventWaitHandle( false, System.Threading.EventResetMode.AutoReset, shutdownEventName );

      //set up parent process watch
      Process parentProcess = Process.GetProcessById( parentProcessId );
      // EnableRaisingEvents must be on for Exited to fire; if the parent id no longer exists,
      // GetProcessById throws above and startup stops.
      parentProcess.EnableRaisingEvents = true;
      parentProcess.Exited += new EventHandler( parentProcess_Exited );

      //tell .NET that helper is alive
      string message = string.Format( "GO {0}\0\0", Process.GetCurrentProcess().Id );
      // UTF-16 text with two trailing NUL characters is written at offset 0; for PID 4120 it reads
      // "GO 4120" followed by the terminators.
      byte[] messageBytes = System.Text.Encoding.Unicode.GetBytes( message );
      m_dataStream.Write( messageBytes, 0, messageBytes.Length );

      // Set this process to a lower priority so it yields before the server code
      System.Diagnostics.Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;

      // Continue to run until explicitly shut down AND all outstanding calls have completed.
      String sDebugMsg = "";

      // Exits only after StartShutdown has cleared bKeepRunning and every queued request has
      // decremented the counter; RETCODE queries are still answered during that drain.
      while ( bKeepRunning || inProgressRequests > 0 )
      {
        //wait for call from parent process
        if ( !incoming_alert.WaitOne( new TimeSpan( 0, 0, 5 ), false ) )
          //abort wait if parent process takes too long
          continue;

        // Step timings for this request are collected here and logged only if the request takes
        // over 5 seconds.
        sDebugMsg = "";
        DateTime requestStart = System.DateTime.Now;
        // safely read required info from inter-process memory
        m_dataStream.Seek( 0, SeekOrigin.Begin );
        // The whole map is read and decoded as UTF-16, and only trailing NUL characters are
        // stripped, so the parent's text must be followed by NUL padding to the end of the map.
        byte[] requestBytes = new byte[mapSize];
        m_dataStream.Read( requestBytes, 0, (int)mapSize );
        string request = Encoding.Unicode.GetString( requestBytes );
        request = request.TrimEnd( '\0' );
        sDebugMsg += String.Format( "Read:{0}ms ", System.DateTime.Now.Subtract( requestStart ).TotalMilliseconds );

        // Get the parameter (a request), and return id where output should go in shared memory.
        UInt32 returnCodeKey = 0xFFFFFFFF;
        // Return-code query, e.g. "RETCODE 4120 |987654": the space split yields the PID 4120 and
        // the part after the first '|' yields the key 987654. The reply is that key's stored
        // value, or 0xFFFFFFFE for an unknown key, or 0xFFFFFFFF when there is no '|' part.
        if ( request.Length > 7 && request.Substring( 0, 7 ) == "RETCODE" )
        {
          // Get return code
          String[] tokens = request.Split( ' ' );
          Int32 callingProcessId = Convert.ToInt32( tokens[1] );

          // Helpers may share the same event names, so a query for another PID is signalled again
          // for another waiter; the one-second pause gives that waiter the chance to take it
          // before this loop waits again.
          if ( callingProcessId != Process.GetCurrentProcess().Id )
          {
            // Not our target -- just bounce the event to the next MiveRex process
            // and then try again in one second.
            ReqRespDNClient.Request.RecordErrMsg( "Helper", String.Format( "Skipping RETCODE request for PID {0}", callingProcessId ) );
            incoming_alert.Set();
            Thread.Sleep( 1000 );
            continue;
          }

          string[] sCombinedKeyTokens = request.Split( '|' );
          if ( sCombinedKeyTokens.Length > 1 )
          {
            UInt32 callingThreadKey = Convert.ToUInt32( sCombinedKeyTokens[1] );
            lock ( m_returnValues )
              if ( m_returnValues.ContainsKey( callingThreadKey ) )
                returnCodeKey = m_returnValues[callingThreadKey];
              else
                returnCodeKey = 0xFFFFFFFE;
          }
          sDebugMsg += String.Format( "GetRetCode:{0}ms ", System.DateTime.Now.Subtract( requestStart ).TotalMilliseconds );
        }
        else
        {
          // This is a work request.  If we are shutting down, pass the event on to another helper.
          if ( !bKeepRunning )
          {
            // While draining, new work is refused by signalling the event again for another
            // helper; no reply is written and the outgoing event is not set.
            incoming_alert.Set();
            Thread.Sleep( 1000 );
            continue;
          }

          // Else, queue up work, and give the .NET code a unique return code key.
          UInt32 uReturnKey;
          // Draws random keys until one is unused, then reserves it under the lock with 0xFFFFFFFF
          // meaning still running. Random.Next returns 0 to Int32.MaxValue, so after the zero
          // check a key lies in 1..2147483647 and can never equal either sentinel value.
          while ( true )
          {
            // A new Random is created per draw and seeded from the clock, so draws close together
            // can repeat a value; the outer loop retries until the dictionary lacks the key.
            while ( true )
              if ( 0 != ( uReturnKey = (UInt32)new Random().Next() ) )
                break;
            returnCodeKey = uReturnKey;
            lock ( m_returnValues )
              if ( !m_returnValues.ContainsKey( uReturnKey ) )
              {
                m_returnValues[returnCodeKey] = 0xFFFFFFFF;
                break;
              }
          }

          sDebugMsg += String.Format( "SetRetCode:{0}ms ", System.DateTime.Now.Subtract( requestStart ).TotalMilliseconds );

          // Incremented before queuing, so the main loop cannot see zero and exit while this
          // request still waits for a pool thread.
          Interlocked.Increment( ref inProgressRequests );
          CallParam p = new CallParam();
          p.cmd = request;
          p.returnCodeKey = returnCodeKey;
          ThreadPool.QueueUserWorkItem( new WaitCallback( ProcessReq ), p );

          sDebugMsg += String.Format( "Queue:{0}ms ", System.DateTime.Now.Subtract( requestStart ).TotalMilliseconds );
        }

        // Write it to the stream.
        byte[] ReturnCodeInBytes = BitConverter.GetBytes( returnCodeKey );
        // The reply is 4 bytes at offset 0 in the machine's byte order: the new key for a work
        // request, or the stored result for a RETCODE query. The rest of the map still holds the
        // request text.
        m_dataStream.Seek( 0, SeekOrigin.Begin );
        m_dataStream.Write( ReturnCodeInBytes, 0, 4 );
        sDebugMsg += String.Format( "Write:{0}ms ", System.DateTime.Now.Subtract( requestStart ).TotalMilliseconds );

        // Set only after the reply bytes are written, so the parent reads a complete value.
        outgoing_alert.Set();

        // Requests handled in over 5 seconds get their step timings logged under SLOW.
        if ( System.DateTime.Now.Subtract( requestStart ).TotalSeconds > 5.0 )
          ReqRespDNClient.Request.RecordErrMsg( "SLOW ", sDebugMsg );
      } // EO while quitting or requests in progress

      // Tell .NET code we are shutting down.
      if ( null != shuttingDownNotification )
      {
        shuttingDownNotification.Set();
        shuttingDownNotification = null;
      }

      // The loop exits only when the counter is at zero or below, so this normally logs 0; a fast
      // shutdown exits the process before reaching this line.
      ReqRespDNClient.Request.RecordErrMsg( "Helper", String.Format( "Helper shutting down -- outstanding requests={0}", inProgressRequests ) );
    }

    /// <summary>
    /// Runs on a pool thread for one work request. The text before the first '|' is the verb, the
    /// rest is split into tokens for Arguments, and the handler's result is stored under the
    /// request's key. A command with no '|' makes Substring throw, so it ends with
    /// EXCEPTION_RET_CODE.
    /// </summary>
    private static void ProcessReq( Object stateInfo )
    {
      string sRequest = "{not set}";
      if ( null != stateInfo )
      {
        CallParam p = (CallParam)stateInfo;

        try
        {
          String cmd = p.cmd;
          sRequest = cmd;
          int indexOfFirstDelimiter = cmd.IndexOf( '|' );
          String[] pieces = new String[2];
          pieces[0] = cmd.Substring( 0, indexOfFirstDelimiter );
          pieces[1] = cmd.Substring( indexOfFirstDelimiter + 1, cmd.Length - ( indexOfFirstDelimiter + 1 ) );

          //Parse out tokens-ignoring quoted sections
          List<string> tokens = new List<string>();
          // Splits on spaces and tabs outside double quotes, keeping the quote characters inside
          // the token; runs of separators produce no empty tokens. For example, '-DEXID 42  -NAME
          // "a b"' gives -DEXID, 42, -NAME and "a b" with its quotes.
          string param = pieces[1];
          int lastCut = 0, current = 0, length = param.Length;
          bool inQuote = false;

          while ( current != length )
          {
            switch ( param[current] )
            {
              case '"':
                inQuote = !inQuote;
                break;
              case ' ':
              case '\t':
                if ( !inQuote )
                {
                  if ( current > lastCut )
                    tokens.Add( param.Substring( lastCut, current - lastCut ) );
                  lastCut = current + 1;
                }
                break;
              default:
                break;
            }
            current++;
          }

          //catch trailing parameter
          if ( current > lastCut )
            tokens.Add( param.Substring( lastCut, current - lastCut ) );


          Arguments argLine = new Arguments( tokens.ToArray() );

          ReqRespDNClient.Request.RecordErrMsg( "Helper.ProcessReq Start", String.Format( "{0}, retKey:{1}", pieces[0], p.returnCodeKey ) );


          uint RetVal = 0;
          // Verbs are matched exactly and case-sensitively; SETSSID and SETAPISSID only update the
          // client's session ids and leave RetVal at 0.
          switch ( pieces[0] )
          {
            case "CHART":
              RetVal = HandleChartRequest( argLine );
              break;

            case "WMI":
              RetVal = HandleWMIRequest( argLine );
              break;

            case "PDF":
              RetVal = HandlePDFRequest( argLine );
              break;

            case "PLAYWAVE":
              RetVal = HandlePlayWaveRequest( argLine );
              break;

            case "ESX":
              RetVal = HandleGetESXInfo( argLine );
              break;

            case "FULLESX":
              RetVal = HandleGetFullESXInfo( argLine );
              break;

            case "PSHELL_MON":
              RetVal = PowerShell.HandlePowerShellScriptMonitor( argLine, bDebugging );
              break;

            case "PSHELL_ACT":
              RetVal = PowerShell.HandlePowerShellScriptAction( argLine, bDebugging );
              break;

            case "SETSSID":
              ReqRespDNClient.Request.SetSessionID( argLine["SESSID"] );
              break;

            case "SETAPISSID":
              ReqRespDNClient.Request.SetAPISessionID( argLine["APISESSID"] );
              break;

            case "ROCKET":
              RocketLauncher launcher = new RocketLauncher();
              RetVal = launcher.Fire() ? 1u : 0u;
              break;

            // Unknown verbs yield 0xFFFFFFFE, the same value a RETCODE query gets for an unknown
            // key.
            default:
              ReqRespDNClient.Request.RecordErrMsg( "MiveRex:ProcessReq", String.Format( "Unrecognized command: {0} from string {1}", pieces[0], MaskSecrets( cmd ) ) );
              RetVal = 0xFFFFFFFE;
              break;
          }

          ReqRespDNClient.Request.RecordErrMsg( "Helper.ProcessReq Finished", String.Format( "{0}, retKey:{1}, retVal:{2}", pieces[0], p.returnCodeKey, RetVal ) );
          // Written under the lock because Main reads the same dictionary for RETCODE queries.
          lock ( m_returnValues )
          {
            m_returnValues[p.returnCodeKey] = RetVal;
          }

          // The counter is decremented only after this pause, so Main keeps running for 10 more
          // seconds after the last result is stored. This leaves room for a RETCODE query to fetch
          // the result even after shutdown has begun.
          Thread.Sleep( 10000 );
        }
        catch ( System.Exception caughtException )
        {
          ReqRespDNClient.Request.RecordErrMsg( "Helper.ProcessReq", String.Format( "req={0}\r\nmsg={1}\r\nstack={2}", MaskSecrets( sRequest ), caughtException.Message, caughtException.StackTrace ) );
          // A failure skips the pause above and goes straight to the decrement.
          lock ( m_returnValues ) m_returnValues[p.returnCodeKey] = EXCEPTION_RET_CODE;
        }
      }
      else
        ReqRespDNClient.Request.RecordErrMsg( "Helper.ProcessReq", "Got NULL params" );

      // Reached on every path, including the null-parameter one, so each queued request is counted
      // down exactly once.
      Interlocked.Decrement( ref inProgressRequests );
    }

    /// <summary>
    /// Hides secret values before a request string or URL is written to the log; null is returned
    /// unchanged.
    /// </summary>
    private static String MaskSecrets( String text )
    {
      if ( null == text )
        return text;

      // A -PW, /SESSID or -APISESSID style switch, in any case, followed by spaces, '=' or ':'
      // keeps the switch while its value, quoted or not, is replaced: '-PW "x y" -USER z' becomes
      // '-PW **** -USER z'.
      text = System.Text.RegularExpressions.Regex.Replace( text, @"([-/](?:PW|SESSID|APISESSID)[\s=:]+)(""[^""]*""|\S+)", "$1****", System.Text.RegularExpressions.RegexOptions.IgnoreCase );
      // Query-style SSID= values end at '&', whitespace or a quote, so 'a=1&SSID=abc&b=2' becomes
      // 'a=1&SSID=****&b=2'.
      return System.Text.RegularExpressions.Regex.Replace( text, @"(SSID=)[^&\s""]+", "$1****", System.Text.RegularExpressions.RegexOptions.IgnoreCase );
    }

    /// <summary>
    /// Logs the messages a VMWareHost call collected, if there are any, and empties the buffer so
    /// the next call's messages are logged on their own.
    /// </summary>
    private static void LogAndClear( String caller, ref String msg )
    {
      if ( 0 != msg.Length )
        ReqRespDNClient.Request.RecordErrMsg( caller, msg );

      msg = "";
    }
    /// <summary>
    /// Collects the full static and dynamic state of one ESX host into an XML archive and sends it
    /// back under DEXID. Results are 0 on success, 1 on connect failure, 2 on login failure and 5
    /// on any other exception. An empty DEXID gives 6, which replaces any earlier code, and nothing
    /// is sent.
    /// </summary>
    private static UInt32 HandleGetFullESXInfo( Arguments cmdLine )
    {
      ReqRespDNClient.XMLArchive archive = new ReqRespDNClient.XMLArchive( ReqRespDNClient.eXMLArchiveMode.eXMLArchiveMode_Write_Client );
      string capID = String.Empty;
      UInt32 returnValue = 0;
      string esxHost = "{not set}";
      string esxUser = "{not set}";
      string infoMode = "{not set}";
      string errMessages = string.Empty;
      string breadCrumbs = string.Empty;

      try
      {
        esxHost = cmdLine["SERVER"];
        capID = cmdLine["DEXID"];
        // infoMode is never assigned in this method, so it appears as {not set} in this message
        // and in the outer-catch messages.
        ReqRespDNClient.Request.RecordErrMsg( string.Format( "HandleGetFullESXInfo - INFO:{0}  SERVER:{1}", infoMode, esxHost ), "" );

        //get connection from cache or make a new one
        UInt32 instanceID = Convert.ToUInt32( cmdLine["CID"] );
        esxUser = cmdLine["USER"];
        String esxPW = cmdLine["PW"];
        VMWareHost vmwHost = null;
        // Taking the host out of the cache, rather than only reading it, gives this request sole
        // use of it until it is put back at the end.
        lock ( m_esxHostMap )
        {
          if ( m_esxHostMap.ContainsKey( instanceID ) )
          {
            vmwHost = m_esxHostMap[instanceID];
            m_esxHostMap.Remove( instanceID );
            ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo - using cached connection", "" );
          }
        }

        // New connections skip certificate checks and refresh themselves when stale; with an empty
        // USER no login is attempted.
        if ( null == vmwHost )
        {
          //create a new one
          vmwHost = new VMWareHost( esxHost );
          vmwHost.AutomaticallyRefreshStaleConnection = true;
          vmwHost.IgnoreCertificateErrors = true;

          ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo - creating new connection", "" );

          try
          {
            vmwHost.Connect();
            ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo - connect", "succeeded" );
          }
          catch ( System.Exception ex )
          {
            string exMsg = string.Format( "Target: {0}    ", esxHost ) + ex.Message + "    " + ex.StackTrace;
            ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo - connect exception", exMsg );
            archive.WriteToArchive( "ERRID", 1u );
            exMsg = string.Format( "Failed to make ESX connection to {1}.  {0}", ex.Message, esxHost );
            archive.WriteToArchive( "ERRINFO", exMsg );
            returnValue = 1;
          }

          // Login runs only after a successful connect, and a failed login disconnects the host so
          // it is not reused.
          if ( esxUser.Length != 0 && 0 == returnValue )
          {
            try
            {
              vmwHost.Login( esxUser, esxPW, ref errMessages );
              LogAndClear( "HandleGetESXInfo", ref errMessages );
              ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo - login", "succeeded" );
              breadCrumbs = "After login";
            }
            catch ( System.Exception ex )
            {
              string exMsg = ex.Message + "    " + ex.StackTrace;
              ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo - login exception", exMsg );
              archive.WriteToArchive( "ERRID", 2u );
              exMsg = string.Format( "Failed to login to ESX server {1} as {2}. {0}", ex.Message, esxHost, esxUser );
              archive.WriteToArchive( "ERRINFO", exMsg );
              returnValue = 2;
            }

            if ( 0 != returnValue )
              vmwHost.Disconnect();
          }
        }

        //use cached connection               
        if ( 0 == returnValue && null != vmwHost )
        {
          // Static details are queried again only if the last query is more than 30 seconds old;
          // otherwise the host's stored values are written as they are.
          if ( vmwHost.SecondsSinceLastStaticHostQuery() > 30 )
          {
            breadCrumbs = "before static-QueryStaticHostInformation";
            vmwHost.QueryStaticHostInformation( ref errMessages );
            breadCrumbs = "after static-QueryStaticHostInformation";
            LogAndClear( "HandleGetESXInfo", ref errMessages );
          }

          // Variable host data and virtual-machine data are refreshed together under the same
          // 30-second rule.
          if ( vmwHost.SecondsSinceLastVariableHostQuery() > 30 )
          {
            breadCrumbs = "before dynamic-QueryVariableHostInformation";
            vmwHost.QueryVariableHostInformation( ref errMessages );
            breadCrumbs = "after dynamic-QueryVariableHostInformation";
            LogAndClear( "HandleGetESXInfo", ref errMessages );

            breadCrumbs = "before dynamic-QueryVirtualMachineInformation";
            vmwHost.QueryVirtualMachineInformation( ref errMessages );
            breadCrumbs = "after dynamic-QueryVirtualMachineInformation";
            LogAndClear( "HandleGetESXInfo", ref errMessages );
          }

          //begin writing xml archive
          archive.WriteToArchive( "_cpuMhz", vmwHost.CpuMhz.HasValue ? vmwHost.CpuMhz.Value : -1 );
          // Missing values are written as -1 for numbers and as an empty string for text, so every
          // field is always present in the archive.
          archive.WriteToArchive( "_cpuModel", vmwHost.CpuModel == null ? "" : vmwHost.CpuModel );
          archive.WriteToArchive( "_memoryInstalledMB", vmwHost.MemoryInstalledMB.HasValue ? vmwHost.MemoryInstalledMB.Value : -1 );
          archive.WriteToArchive( "_cpuCoreCount", vmwHost.NumberOfCpuCores.HasValue ? vmwHost.NumberOfCpuCores.Value : -1 );
          archive.WriteToArchive( "_cpuPackageCount", vmwHost.NumberOfCpuPackages.HasValue ? vmwHost.NumberOfCpuPackages.Value : -1 );
          archive.WriteToArchive( "_cpuThreadCount", vmwHost.CpuThreadCount.HasValue ? vmwHost.CpuThreadCount.Value : -1 );
          archive.WriteToArchive( "_nicCount", vmwHost.NicCount.HasValue ? vmwHost.NicCount.Value : -1 );
          archive.WriteToArchive( "_biosVersion", vmwHost.BiosVersion == null ? "" : vmwHost.BiosVersion );
          archive.WriteToArchive( "_biosRreleaseDate", vmwHost.BiosReleaseDate.HasValue ? string.Format( "{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}", vmwHost.BiosReleaseDate.Value.Year, vmwHost.BiosReleaseDate.Value.Month, vmwHost.BiosReleaseDate.Value.Day, vmwHost.BiosReleaseDate.Value.Hour, vmwHost.BiosReleaseDate.Value.Minute, vmwHost.BiosReleaseDate.Value.Second ) : "" );
          archive.WriteToArchive( "_bootTimeUTC", vmwHost.BootTimeUTC.HasValue ? string.Format( "{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}", vmwHost.BootTimeUTC.Value.Year, vmwHost.BootTimeUTC.Value.Month, vmwHost.BootTimeUTC.Value.Day, vmwHost.BootTimeUTC.Value.Hour, vmwHost.BootTimeUTC.Value.Minute, vmwHost.BootTimeUTC.Value.Second ) : "" );
          archive.WriteToArchive( "_powerState", vmwHost.PowerState == null ? "" : vmwHost.PowerState );

          // Each list is written as a count followed by one nested element per item; each item's
          // fields are written between constructing XMLStartElement and disposing it. A null list
          // writes a count of 0 and no elements.
          archive.WriteToArchive( "CPUStatusCount", vmwHost._listCPUStatusInfo == null ? (UInt32)0 : (UInt32)vmwHost._listCPUStatusInfo.Count );
          if ( null != vmwHost._listCPUStatusInfo )
            foreach ( CPUHealthStatus cpuHealth in vmwHost._listCPUStatusInfo )
            {
              ReqRespDNClient.XMLStartElement start = new ReqRespDNClient.XMLStartElement( archive, "Obj-CPUHealth" );
              archive.WriteToArchive( "m_name", cpuHealth.m_name == null ? "" : cpuHealth.m_name );
              archive.WriteToArchive( "m_status_key", cpuHealth.m_status_key == null ? "" : cpuHealth.m_status_key );
              archive.WriteToArchive( "m_status_summary", cpuHealth.m_status_summary == null ? "" : cpuHealth.m_status_summary );
              start.Dispose();
            }

          archive.WriteToArchive( "MemoryStatusCount", vmwHost._listMemoryStatusInfo == null ? (UInt32)0 : (UInt32)vmwHost._listMemoryStatusInfo.Count );
          if ( null != vmwHost._listMemoryStatusInfo )
            foreach ( MemoryHealthStatus memHealth in vmwHost._listMemoryStatusInfo )
            {
              ReqRespDNClient.XMLStartElement start = new ReqRespDNClient.XMLStartElement( archive, "Obj-MemoryHealth" );
              archive.WriteToArchive( "m_name", memHealth.m_name == null ? "" : memHealth.m_name );
              archive.WriteToArchive( "m_status_key", memHealth.m_status_key == null ? "" : memHealth.m_status_key );
              archive.WriteToArchive( "m_status_summary", memHealth.m_status_summary == null ? "" : memHealth.m_status_summary );
              start.Dispose();
            }

          archive.WriteToArchive( "StorageStatusCount", vmwHost._listStorageStatusInfo == null ? (UInt32)0 : (UInt32)vmwHost._listStorageStatusInfo.Count );
          if ( null != vmwHost._listStorageStatusInfo )
            foreach ( StorageHealthStatus storageHealth in vmwHost._listStorageStatusInfo )
            {
              ReqRespDNClient.XMLStartElement start = new ReqRespDNClient.XMLStartElement( archive, "Obj-StorageHealth" );
              archive.WriteToArchive( "m_name", storageHealth.m_name == null ? "" : storageHealth.m_name );
              archive.WriteToArchive( "m_status_key", storageHealth.m_status_key == null ? "" : storageHealth.m_status_key );
              archive.WriteToArchive( "m_status_summary", storageHealth.m_status_summary == null ? "" : storageHealth.m_status_summary );
              start.Dispose();
            }

          archive.WriteToArchive( "SensorCount", vmwHost._listNumericSensorStatus == null ? (UInt32)0 : (UInt32)vmwHost._listNumericSensorStatus.Count );
          if ( null != vmwHost._listNumericSensorStatus )
            foreach ( NumericSensorStatus sensor in vmwHost._listNumericSensorStatus )
            {
              ReqRespDNClient.XMLStartElement start = new ReqRespDNClient.XMLStartElement( archive, "Obj-Sensor" );
              archive.WriteToArchive( "m_base_units", sensor.m_base_units == null ? "" : sensor.m_base_units );
              archive.WriteToArchive( "m_curr_reading", sensor.m_curr_reading.HasValue ? sensor.m_curr_reading.Value : -1L );
              archive.WriteToArchive( "m_status_key", sensor.m_status_key == null ? "" : sensor.m_status_key );
              archive.WriteToArchive( "m_name", sensor.m_name == null ? "" : sensor.m_name );
              archive.WriteToArchive( "m_rate_units", sensor.m_rate_units == null ? "" : sensor.m_rate_units );
              archive.WriteToArchive( "m_sensor_type", sensor.m_sensor_type == null ? "" : sensor.m_sensor_type );
              archive.WriteToArchive( "m_unit_modifier", sensor.m_unit_modifier.HasValue ? sensor.m_unit_modifier.Value : -1 );
              start.Dispose();
            }

          archive.WriteToArchive( "DatastoreCount", vmwHost._listDatastores == null ? (UInt32)0 : (UInt32)vmwHost._listDatastores.Count );
          if ( null != vmwHost._listDatastores )
            foreach ( VMwareDatastore datastore in vmwHost._listDatastores )
            {
              ReqRespDNClient.XMLStartElement start = new ReqRespDNClient.XMLStartElement( archive, "Obj-Datastore" );
              archive.WriteToArchive( "m_host", (datastore.m_host == null ? "" : datastore.m_host) );
              archive.WriteToArchive( "m_name", (datastore.m_name == null ? "" : datastore.m_name) );
              archive.WriteToArchive( "m_freeSpace", datastore.m_freeSpace );
              archive.WriteToArchive( "m_capacity", datastore.m_capacity );
              start.Dispose();
            }

          archive.WriteToArchive( "_cpuUsageMHz", vmwHost.CpuUsage.HasValue ? vmwHost.CpuUsage.Value : -1 );
          archive.WriteToArchive( "_cpuUsagePercentage", vmwHost.CpuUsagePercentage.HasValue ? vmwHost.CpuUsagePercentage.Value : -1 );
          archive.WriteToArchive( "_memoryUsageMB", vmwHost.MemoryUsageMB.HasValue ? vmwHost.MemoryUsageMB.Value : -1 );
          archive.WriteToArchive( "_upTime", vmwHost.UpTime.HasValue ? vmwHost.UpTime.Value : -1 );
          archive.WriteToArchive( "_memoryUsagePercentage", vmwHost.MemoryUsagePercentage.HasValue ? vmwHost.MemoryUsagePercentage.Value : -1 );
          archive.WriteToArchive( "_systemModel", vmwHost.SystemModel == null ? "" : vmwHost.SystemModel );
          archive.WriteToArchive( "_systemVendor", vmwHost.SystemVendor == null ? "" : vmwHost.SystemVendor );
          archive.WriteToArchive( "_name", vmwHost.HostName );
          archive.WriteToArchive( "_virtualMachineCount", vmwHost.VirtualMachineCount.HasValue ? vmwHost.VirtualMachineCount.Value : -1 );
          archive.WriteToArchive( "_vmWareBuild", vmwHost.VMWareBuild.HasValue ? vmwHost.VMWareBuild.Value : -1 );
          archive.WriteToArchive( "_vmWareProductName", vmwHost.VMWareProductName == null ? "" : vmwHost.VMWareProductName );
          archive.WriteToArchive( "_vmWareVersion", vmwHost.VMWareVersion == null ? "" : vmwHost.VMWareVersion );
          archive.WriteToArchive( "_runningVirtualMachineCount", vmwHost.RunningVirtualMachineCount.HasValue ? vmwHost.RunningVirtualMachineCount.Value : -1 );

          // Returns the host to the cache; if another request for the same CID has already put one
          // back, this one is disconnected so only one connection per CID is kept.
          lock ( m_esxHostMap )
          {
            breadCrumbs = "returning host";
            if ( !m_esxHostMap.ContainsKey( instanceID ) )
              m_esxHostMap.Add( instanceID, vmwHost );
            else
              vmwHost.Disconnect();
          }
        }
      }
      catch ( System.Exception ex )
      {
        // breadCrumbs holds the last step reached, so the log shows where inside the query
        // sequence the exception happened.
        string exMsg = ex.Message + "    " + ex.StackTrace;
        exMsg += "pos: " + breadCrumbs;
        ReqRespDNClient.Request.RecordErrMsg( string.Format( "HandleGetESXInfo - outer catch, InfoType:{0}", infoMode ), exMsg );
        archive.WriteToArchive( "ERRID", 3u );
        exMsg = string.Format( "Failed while querying ESX server {0} for user {1}. {2} {3}", esxHost, esxUser, infoMode, ex.Message );
        archive.WriteToArchive( "ERRINFO", exMsg );
        returnValue = 5;
      }

      // The archive is sent even after an error, so ERRID and ERRINFO reach the server; the send's
      // own result code is not checked and does not change the return value.
      if ( null != capID && 0 != capID.Length )
      {
        // send the collected ESX server data
        ReqRespDNClient.Request capDataRequest = new ReqRespDNClient.Request();
        string sReceiveBuffer = null;
        ReqRespDNClient.Request.rrCode rcLastError = ReqRespDNClient.Request.rrCode.rcOk;
        capDataRequest.SendRequest( ReqRespDNClient.Request.pcDexCommandValues.cmdBitGetCapData,
          string.Format( "<DEXID>{0}</DEXID><DATA>{1}</DATA>", capID,
          archive.GetXML() ),
          ref sReceiveBuffer, ref rcLastError, true, "HandleGetFullESXInfo" );
      }
      else
        returnValue = 6;

      return returnValue;
    }
    /// <summary>
    /// Serves one of four INFO modes for an ESX host and sends the archive under DEXID. CONNECT
    /// only tests that a connection can be made, AUTH tests a fresh login, and STATIC or DYNAMIC
    /// query a cached or new connection. Connect and login failures are reported only through ERRID
    /// and ERRINFO. The return value is 5 after an exception reaches the outer catch, 6 when DEXID
    /// is empty, and 0 otherwise.
    /// </summary>
    private static UInt32 HandleGetESXInfo( Arguments cmdLine )
    {
      ReqRespDNClient.XMLArchive archive = new ReqRespDNClient.XMLArchive( ReqRespDNClient.eXMLArchiveMode.eXMLArchiveMode_Write_Client );
      string capID = String.Empty;
      UInt32 returnValue = 0;
      string esxHost = "{not set}";
      string esxUser = "{not set}";
      string infoMode = "{not set}";
      string errMessages = string.Empty;
      string breadCrumbs = string.Empty;
      VMWareHost vmwHost = null;

      try
      {        
        infoMode = cmdLine["INFO"];
        esxHost = cmdLine["SERVER"];
        capID = cmdLine["DEXID"];
        ReqRespDNClient.Request.RecordErrMsg( string.Format( "HandleGetESXInfo - INFO:{0}  SERVER:{1}", infoMode, esxHost ), "" );
        // CONNECT writes RES as 1 only if Connect returns with the state Connected; the connection
        // is closed straight after the test and is never cached.
        if ( infoMode == "CONNECT" )
        {
          vmwHost = new VMWareHost( esxHost );
          vmwHost.AutomaticallyRefreshStaleConnection = true;
          vmwHost.IgnoreCertificateErrors = true;
          
          bool bConnectSucceeded = false;
          
          try
          {
            vmwHost.Connect();
            if ( vmwHost.ConnectionState == VMWareClient.ConnectionState.Connected )
              bConnectSucceeded = true;

            // Only a connection test -- do not keep the connection open.
            vmwHost.Disconnect();
          }
          catch ( System.Exception ex )
          {
            string exMsg = ex.Message + "    " + ex.StackTrace;
            ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo - test connect", exMsg );
            archive.WriteToArchive( "ERRID", 1u );
            exMsg = string.Format( "Failed to make ESX connection to {1}.  {0}", ex.Message, esxHost );
            archive.WriteToArchive( "ERRINFO", exMsg );
          }

          archive.WriteToArchive( "RES", (UInt32)(bConnectSucceeded ? 1 : 0) );
          ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo - CONNECT result", bConnectSucceeded ? "Success" : "Failed" );
        }
        
        // CONNECT is tested separately, so a CONNECT request never enters this block.
        if ( infoMode == "AUTH" || infoMode == "DYNAMIC" || infoMode == "STATIC" )
        {
          //get connection from cache or make a new one
          UInt32 instanceID = Convert.ToUInt32( cmdLine["CID"] );
          esxUser = cmdLine["USER"];
          String esxPW = cmdLine["PW"];
          vmwHost = null;
          // AUTH never takes a cached host, so the credentials are checked with a new connection
          // and login every time.
          if ( infoMode != "AUTH" )
          {
            lock ( m_esxHostMap )
            {
              if ( m_esxHostMap.ContainsKey( instanceID ) )
              {
                vmwHost = m_esxHostMap[instanceID];
                m_esxHostMap.Remove( instanceID );
                ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo - using cached connection", "" );
              }
            }
          }

          // bStillTrying takes the place of a return code here. It turns false on connect failure,
          // on login failure or after the AUTH check, and the host is queried and cached only
          // while it is still true.
          bool bStillTrying = true;

          if ( null == vmwHost )
          {
            //create a new one
            vmwHost = new VMWareHost( esxHost );
            vmwHost.AutomaticallyRefreshStaleConnection = true;
            vmwHost.IgnoreCertificateErrors = true;

            ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo - creating new connection", "" );

            try
            {
              vmwHost.Connect();
              ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo - connect", "succeeded" );
            }
            catch ( System.Exception ex )
            {
              string exMsg = string.Format( "Target: {0}    ", esxHost ) + ex.Message + "    " + ex.StackTrace;
              ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo - connect exception", exMsg );
              archive.WriteToArchive( "ERRID", 1u );
              exMsg = string.Format( "Failed to make ESX connection to {1}.  {0}", ex.Message, esxHost );
              archive.WriteToArchive( "ERRINFO", exMsg );
              bStillTrying = false;
            }

            if ( esxUser.Length != 0 && bStillTrying )
            {
              try
              {
                vmwHost.Login( esxUser, esxPW, ref errMessages );
                LogAndClear( "HandleGetESXInfo", ref errMessages );
                ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo - login", "succeeded" );
                breadCrumbs = "After login";
              }
              catch ( System.Exception ex )
              {
                string exMsg = ex.Message + "    " + ex.StackTrace;
                ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo - login exception", exMsg );
                archive.WriteToArchive( "ERRID", 2u );
                exMsg = string.Format( "Failed to login to ESX server {1} as {2}. {0}", ex.Message, esxHost, esxUser );
                archive.WriteToArchive( "ERRINFO", exMsg );
                bStillTrying = false;
              }

              if ( !bStillTrying )
                vmwHost.Disconnect();
            }

            // AUTH ends here in every case: on success ERRID 0 and ERRINFO OK are written, and the
            // host is logged out and disconnected rather than cached.
            if ( infoMode == "AUTH" )
            {
              if ( bStillTrying )
              {
                //save the error message on success because the AUTH check from API needs it
                archive.WriteToArchive( "ERRID", 0u );
                archive.WriteToArchive( "ERRINFO", "OK" );
                vmwHost.Logout();                
              }
              vmwHost.Disconnect();
              bStillTrying = false;
            }
          }

          //use cached connection               
          if ( bStillTrying && null != vmwHost )
          {
            if ( infoMode == "STATIC" )
            {
              breadCrumbs = "in Static";

              // Same 30-second refresh rule as HandleGetFullESXInfo, but STATIC writes the short
              // field names below; breadCrumbs marks each step for the outer-catch log.
              if ( vmwHost.SecondsSinceLastStaticHostQuery() > 30 )
              {
                breadCrumbs = "before static-QueryStaticHostInformation";
                vmwHost.QueryStaticHostInformation( ref errMessages );
                breadCrumbs = "after static-QueryStaticHostInformation";
                LogAndClear( "HandleGetESXInfo", ref errMessages );
              }

              //begin writing xml archive
              breadCrumbs = "before static-writing";
              archive.WriteToArchive( "PROD", vmwHost.VMWareProductName );
              archive.WriteToArchive( "PRODv", vmwHost.VMWareVersion );
              archive.WriteToArchive( "BOOTUTC", string.Format( "{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}", vmwHost.BootTimeUTC.Value.Year, vmwHost.BootTimeUTC.Value.Month, vmwHost.BootTimeUTC.Value.Day, vmwHost.BootTimeUTC.Value.Hour, vmwHost.BootTimeUTC.Value.Minute, vmwHost.BootTimeUTC.Value.Second ) );
              archive.WriteToArchive( "CPUm", vmwHost.CpuModel );
              archive.WriteToArchive( "CPUc", (UInt32)vmwHost.NumberOfCpuPackages.Value );
              archive.WriteToArchive( "CPUs", (UInt32)vmwHost.CpuMhz.Value );
              archive.WriteToArchive( "MEMi", (UInt32)vmwHost.MemoryInstalledMB.Value );
              archive.WriteToArchive( "MBVendor", vmwHost.SystemVendor );
              archive.WriteToArchive( "MBModel", vmwHost.SystemModel );

              breadCrumbs = "after static-QueryStaticHostInformation";
            }
            else if ( infoMode == "DYNAMIC" )
            {
              breadCrumbs = "in dynamic";
              if ( vmwHost.SecondsSinceLastVariableHostQuery() > 30 )
              {
                breadCrumbs = "before dynamic-QueryVariableHostInformation";
                vmwHost.QueryVariableHostInformation( ref errMessages );
                breadCrumbs = "after dynamic-QueryVariableHostInformation";
                LogAndClear( "HandleGetESXInfo", ref errMessages );

                breadCrumbs = "before dynamic-QueryVirtualMachineInformation";
                vmwHost.QueryVirtualMachineInformation( ref errMessages );
                breadCrumbs = "after dynamic-QueryVirtualMachineInformation";
                LogAndClear( "HandleGetESXInfo", ref errMessages );
              }

              //begin writing xml archive
              breadCrumbs = "before dynamic-write";
              archive.WriteToArchive( "CPUp", (UInt32)vmwHost.CpuUsagePercentage.Value );
              archive.WriteToArchive( "MEMp", (UInt32)vmwHost.MemoryUsagePercentage.Value );
              archive.WriteToArchive( "RVMc", (UInt32)vmwHost.RunningVirtualMachineCount.Value );
              archive.WriteToArchive( "IVMc", (UInt32)vmwHost.VirtualMachineCount.Value );
              archive.WriteToArchive( "BOOTUTC", string.Format( "{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}", vmwHost.BootTimeUTC.Value.Year, vmwHost.BootTimeUTC.Value.Month, vmwHost.BootTimeUTC.Value.Day, vmwHost.BootTimeUTC.Value.Hour, vmwHost.BootTimeUTC.Value.Minute, vmwHost.BootTimeUTC.Value.Second ) );

              // Datastores are flattened into numbered fields. For example, two datastores give
              // DISKCOUNT 2, then DISKNAME0, DISKFREE0, DISKCAPACITY0 followed by DISKNAME1,
              // DISKFREE1, DISKCAPACITY1.
              archive.WriteToArchive( "DISKCOUNT", (UInt32)vmwHost._listDatastores.Count );
              for ( int i = 0; i < vmwHost._listDatastores.Count; i++ )
              {
                archive.WriteToArchive( string.Format( "DISKNAME{0}", i ), vmwHost._listDatastores[i].m_name );
                archive.WriteToArchive( string.Format( "DISKFREE{0}", i ), vmwHost._listDatastores[i].m_freeSpace );
                archive.WriteToArchive( string.Format( "DISKCAPACITY{0}", i ), vmwHost._listDatastores[i].m_capacity );
              }

              breadCrumbs = "after dynamic-QueryVirtualMachineInformation";
            }
            else
            {
              ReqRespDNClient.Request.RecordErrMsg( "HandleGetESXInfo", string.Format( "Unrecognized infoType of {0}", infoMode ) );
            }

            // Same return-to-cache rule as in HandleGetFullESXInfo: the first request to finish
            // keeps its host cached and a later one disconnects.
            lock ( m_esxHostMap )
            {
              breadCrumbs = "returning host";
              if ( !m_esxHostMap.ContainsKey( instanceID ) )
                m_esxHostMap.Add( instanceID, vmwHost );
              else
                vmwHost.Disconnect();
            }
          }
        }
      }
      catch ( System.Exception ex )
      {
        string exMsg = ex.Message + "    " + ex.StackTrace;
        exMsg += "pos: " + breadCrumbs;
        ReqRespDNClient.Request.RecordErrMsg( string.Format( "HandleGetESXInfo - outer catch, InfoType:{0}", infoMode ), exMsg );
        archive.WriteToArchive( "ERRID", 3u );
        exMsg = string.Format( "Failed while querying ESX server {0} for user {1}. {2} {3}", esxHost, esxUser, infoMode, ex.Message );
        archive.WriteToArchive( "ERRINFO", exMsg );
        // Only a failure that reaches this outer catch changes the return value, setting it to 5.
        returnValue = 5;
        // the connection taken from the cache (or made) for this query goes back to neither
        if ( null != vmwHost )
          vmwHost.Disconnect();
      }

      // As in HandleGetFullESXInfo, the archive is sent whatever happened above, and an empty
      // DEXID turns the result into 6 without sending anything.
      if ( null != capID && 0 != capID.Length )
      {
        // send the collected ESX server data
        ReqRespDNClient.Request capDataRequest = new ReqRespDNClient.Request();
        string sReceiveBuffer = null;
        ReqRespDNClient.Request.rrCode rcLastError = ReqRespDNClient.Request.rrCode.rcOk;
        capDataRequest.SendRequest( ReqRespDNClient.Request.pcDexCommandValues.cmdBitGetCapData,
          string.Format( "<DEXID>{0}</DEXID><DATA>{1}</DATA>", capID,
          archive.GetXML() ),
          ref sReceiveBuffer, ref rcLastError, true, "HandleGetESXInfo" );
      }
      else
        returnValue = 6;

      return returnValue;
    }
    /// <summary>
    /// Plays the wave file named by FILE and returns 0 once playback ends or the wait runs out, or
    /// 0x80000008 if any step throws.
    /// </summary>
    private static UInt32 HandlePlayWaveRequest( Arguments cmdLine )
    {
      string sFile = "";
      try
      {
        sFile = cmdLine["FILE"];

        // A missing or non-numeric DEV leaves 0, which selects DirectSound output. Any other value
        // selects WaveOut with a window callback; the number itself is not used as a device index.
        int nDeviceToUse = 0;
        try
        {
          nDeviceToUse = Convert.ToInt16( cmdLine["DEV"] );
        }
        catch ( Exception )
        { }

        WaveCallbackInfo waveCallbackInfo = WaveCallbackInfo.NewWindow();
        IWavePlayer playbackDevice = null;
        if ( 0 == nDeviceToUse )
          playbackDevice = new DirectSoundOut( 300 );
        else
        {
          playbackDevice = new WaveOut( waveCallbackInfo );
          ( (WaveOut)playbackDevice ).DesiredLatency = 300;
        }

        WaveStream fileReader = new WaveFileReader( sFile );
        // Non-PCM files are decoded to PCM and then block-aligned; anything not at 16 bits per
        // sample is converted to 16 bits at the same rate and channel count before WaveChannel32
        // wraps the stream for the player.
        if ( fileReader.WaveFormat.Encoding != WaveFormatEncoding.Pcm )
        {
          fileReader = WaveFormatConversionStream.CreatePcmStream( fileReader );
          fileReader = new BlockAlignReductionStream( fileReader );
        }
        if ( fileReader.WaveFormat.BitsPerSample != 16 )
        {
          var format = new WaveFormat( fileReader.WaveFormat.SampleRate, 16, fileReader.WaveFormat.Channels );
          fileReader = new WaveFormatConversionStream( format, fileReader );
        }
        var channel = new WaveChannel32( fileReader );

        playbackDevice.Init( channel );

        ReqRespDNClient.Request.RecordErrMsg( "Helper.HandlePlayWaveRequest", sFile );
        playbackDevice.Play();

        // Polls every 500 ms for at most 120 rounds, so playback is waited on for up to 60
        // seconds; then 1.5 more seconds pass before Stop is called, even if playback has already
        // ended.
        int time = 120;
        while ( playbackDevice.PlaybackState == PlaybackState.Playing && time > 0 )
        {
          --time;
          Thread.Sleep( 500 );
        }
        Thread.Sleep( 1500 );

        playbackDevice.Stop();

        fileReader.Close();
        channel.Close();
        playbackDevice.Dispose();
        fileReader.Dispose();
        channel.Dispose();

        return 0;
      }
      catch ( System.Exception e )
      {
        ReqRespDNClient.Request.RecordErrMsg( "Helper.HandlePlayWaveRequest", String.Format( "Exception: {0}, Stack={1}, filename={2}", e.Message, e.StackTrace, sFile ) );
        return 0x80000008;
      }
    }
    /// <summary>
    /// Fetches chart XML for DEXID from the server and hands it to the chart maker; returns
    /// 0x80000007 if the maker reports error text, and 0 otherwise. The fetch's result code is not
    /// checked, so the maker receives whatever the buffer holds.
    /// </summary>
    private static UInt32 HandleChartRequest( Arguments cmdLine )
    {
      String sDexCommandId = cmdLine["DEXID"];

      // get data for chart
      ReqRespDNClient.Request chartDataRequest = new ReqRespDNClient.Request();
      String sReceiveBuffer = "";
      ReqRespDNClient.Request.rrCode rcLastError = ReqRespDNClient.Request.rrCode.rcOk;
      chartDataRequest.SendRequest( ReqRespDNClient.Request.pcDexCommandValues.cmdBitGetGraphicReporterXml,
        String.Format( "<DEXID>{0}</DEXID>", sDexCommandId ),
        ref sReceiveBuffer, ref rcLastError, true, "HandleChartRequest-GetData" );

      ChartsDN.CreateChartsClass chartMaker = new ChartsDN.CreateChartsClass();
      // Constant 300 ms pauses surround the chart build; the logged duration covers only
      // CreateGraphicForReportFromXML and is cut to whole seconds.
      Thread.Sleep( TimeSpan.FromMilliseconds( 300 ) );
      DateTime chartStart = System.DateTime.Now;
      ReqRespDNClient.Request.RecordErrMsg( "Helper.HandleChartRequest", "Start" );
      string chartError = "";
      chartMaker.CreateGraphicForReportFromXML( sReceiveBuffer, ref chartError );
      TimeSpan chartTime = System.DateTime.Now - chartStart;
      ReqRespDNClient.Request.RecordErrMsg( "Helper.HandleChartRequest", "End - " + ( (short)chartTime.TotalSeconds ) + " seconds" );

      Thread.Sleep( TimeSpan.FromMilliseconds( 300 ) );

      if ( 0 != chartError.Length )
      {
        ReqRespDNClient.Request.RecordErrMsg( "Helper.HandleChartRequest", chartError );
        return 0x80000007;
      }
      else
        return 0;
    }
    /// <summary>
    /// Passes DEXID to GARTAZO.GetWMI and always returns 0; any exception propagates to ProcessReq,
    /// which stores EXCEPTION_RET_CODE.
    /// </summary>
    private static UInt32 HandleWMIRequest( Arguments cmdLine )
    {
      GARTAZO.GetWMI wmi = new GARTAZO.GetWMI();
      wmi.HandleWMIRequest( cmdLine["DEXID"] );
      return 0;
    }
    /// <summary>
    /// Fetches a page with a GET that bypasses caches, closes the connection afterwards and times
    /// out after 30 seconds, reading the body as UTF-8. On any failure it logs the error and
    /// returns null; timeToLoad is set on both paths.
    /// </summary>
    private static string DownloadPage( string url, out TimeSpan timeToLoad )
    {
      string s = null;
      DateTime start = System.DateTime.Now;

      try
      {
        HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create( url );
        webReq.UserAgent = string.Format( "Mozilla/4.0 (compatible; MSIE+9.0; PA_ReqRespDN)" );
        webReq.CachePolicy = new RequestCachePolicy( RequestCacheLevel.NoCacheNoStore );
        webReq.KeepAlive = false;
        webReq.Timeout = 30000;
        webReq.Method = "GET";
        using ( WebResponse response = webReq.GetResponse() )
        using ( StreamReader sr = new StreamReader( response.GetResponseStream(), Encoding.UTF8 ) )
          s = sr.ReadToEnd();
      }
      catch ( System.Exception e )
      {
        ReqRespDNClient.Request.RecordErrMsg( "Helper.DownloadPage", String.Format( "Exception: {0}, url={1}", e.Message, url ) );
      }

      timeToLoad = System.DateTime.Now - start;

      return s;
    }
    /// <summary>
    /// Renders URL into FILEOUT as a PDF or a JPEG, chosen by the file extension, through the
    /// EvoPdf converters. m_pdfInProgress lets one request generate a given output while requests
    /// with the same key wait and then copy its file. Returns 0 on success, or 0x80000008 when the
    /// last attempt failed.
    /// </summary>
    private static UInt32 HandlePDFRequest( Arguments cmdLine )
    {
      String sUrl = cmdLine["URL"];
      String sFileOut = cmdLine["FILEOUT"];
      String sDelayString = cmdLine["DELAY"];
      // A missing DELAY converts to 0 and, like any value below 1, is raised to 1; a non-numeric
      // value throws to ProcessReq.
      int nDelay = Convert.ToInt32( sDelayString );
      if ( nDelay < 1 )
        nDelay = 1;

      // DESIRED_WIDTH stays 0 unless given, and 0 leaves the converters' default viewer width in
      // place.
      int nDesiredWidth = 0;
      if ( cmdLine.Contains( "DESIRED_WIDTH" ) )
        nDesiredWidth = Convert.ToInt32( cmdLine["DESIRED_WIDTH"] );

      // try two times to get it, but give up after that
      UInt32 rcToReturn = 0;

      // Only the masked URL is logged; the real URL is still used for conversion and for the cache
      // key.
      String sLogUrl = MaskSecrets( sUrl );
      ReqRespDNClient.Request.RecordErrMsg( "Helper.HandlePDFRequest (PDF)", String.Format( "URL=[{0}] FO=[{1}] DELAY=[{2}]", sLogUrl, sFileOut, sDelayString ) );

      // output type from the file extension
      string extension = System.IO.Path.GetExtension( sFileOut ).ToLower();

      // cache key
      string sCacheKey = sUrl + extension;
      // Upper-casing makes the key case-insensitive: 'report?id=7' with '.pdf' and 'REPORT?ID=7'
      // with '.PDF' share the key REPORT?ID=7.PDF, though each request still writes to its own
      // FILEOUT.
      sCacheKey = sCacheKey.ToUpper();

      ReportStatus rs;
      // Each pass re-reads the entry under the lock. The loop is left only when this request has
      // inserted a fresh in-progress entry, or the method returns early after copying a recent
      // output.
      while ( true )
      {
        rs = new ReportStatus();
        bool bFresh = false;

        // need to be thread-safe with this outgoing check
        lock ( m_pdfInProgress )
        {
          if ( m_pdfInProgress.ContainsKey( sCacheKey ) )
            rs = m_pdfInProgress[sCacheKey];
          else
          {
            bFresh = true;
            rs.bInProgress = true;
            rs.outputLocation = sFileOut;
            m_pdfInProgress.Add( sCacheKey, rs );
          }
        } // EO scope for lock

        if ( bFresh )
        {
          // the normal case for a fresh dex key, no work in progress
          break;
        }
        else if ( rs.bInProgress )
        {
          // Report generation in progress -- wait 5 seconds and check again
          Thread.Sleep( 5000 );
          continue;
        }
        else
        {
          // output from a previous call -- if it is still fresh (15 seconds) reuse it for performance
          TimeSpan timeDiff = System.DateTime.Now - rs.finishedTime;
          // If the earlier output finished within the last 15 seconds, it is copied over FILEOUT
          // and 0 is returned without generating. A failed copy falls through, and the entry is
          // discarded so this request generates the output anew.
          if ( timeDiff.TotalSeconds < 15 )
          {
            // copy file and return;
            try
            {
              File.Copy( rs.outputLocation, sFileOut, true );
              ReqRespDNClient.Request.RecordErrMsg( "Helper.HandlePDFRequest (PDF)", String.Format( "Reusing fresh output for URL=[{0}]", sFileOut ) );
              return rcToReturn;
            }
            catch ( System.Exception )
            { // something went wrong.  try again.
            }
          }

          // Clear pending flag if pdf request has completed
          lock ( m_pdfInProgress )
          {
            // Rechecked under the lock: if another request has already replaced the entry with its
            // own in-progress one, that entry is kept and the next pass waits on it.
            if ( m_pdfInProgress.ContainsKey( sCacheKey ) )
            {
              rs = m_pdfInProgress[sCacheKey];
              if ( !rs.bInProgress )
              {
                // Completed.  Loop back to start a fresh request
                m_pdfInProgress.Remove( sCacheKey );
              }
            }
          } // EO scope for lock(m_pdfInProgress)
        } // EO last request not fresh enough -- process a new one
      } // EO while

      // ok, we actually have to generate the report

      if ( -1 != sUrl.IndexOf( "STATUS_NETMAP_(" ) )
        nDelay = Math.Max( nDelay, 65 ); // prevent NetMap PDFs from getting blank data because of delay setting < 54 seconds

      // allow for some detection and recovery of temporary errors,
      // could be run-away memory, out of handles, marshall errors, etc.
      if ( ".jpg" == extension || ".jpeg" == extension )
      {
        // Two attempts at most. The first lets the converter load the URL itself; the second
        // downloads the HTML with DownloadPage and converts that string. A successful attempt ends
        // the loop.
        bool bSucceeded = false;
        for ( int nCount = 0; nCount < 2 && !bSucceeded; nCount++ )
        {
          try
          {
            // Reset on each attempt, so a success on the second try returns 0.
            rcToReturn = 0;
            ImgConverter evohtmltopdf = new ImgConverter();

            //set the license key
            evohtmltopdf.LicenseKey = "YOUR-EVOPDF-LICENSE-KEY";
            evohtmltopdf.ConversionDelay = nDelay;
            evohtmltopdf.NavigationTimeout = 60;
            evohtmltopdf.JavaScriptEnabled = true;
            if ( 0 != nDesiredWidth )
              evohtmltopdf.HtmlViewerWidth = nDesiredWidth;
            // A non-empty SSID query parameter is forwarded as the app_sessionid cookie on the
            // converter's requests.
            Uri rawUrl = new Uri( sUrl );
            String sessID = System.Web.HttpUtility.ParseQueryString( rawUrl.Query ).Get( "SSID" );
            if ( ( null != sessID ) && ( 0 != sessID.Length ) )
              evohtmltopdf.HttpRequestCookies.Add( "app_sessionid", sessID );

            ReqRespDNClient.Request.RecordErrMsg( "Helper.HandlePDFRequest (EVO-JPG)", String.Format( "Starting save of [{0}] from [{1}], try={2}", sFileOut, sLogUrl, nCount ) );

            switch ( nCount )
            {
              case 0:
                evohtmltopdf.SaveImageFromUrlToFile( sUrl, ImageFormat.Jpeg, sFileOut );
                break;
              case 1:
                {
                  //if http
                  int i = sUrl.LastIndexOf( '/' );
                  // The base URL for relative links is everything up to and including the last
                  // '/', so 'a/b/view?id=3' gives 'a/b/'.
                  string url = sUrl.Substring( 0, i + 1 );
                  TimeSpan timeToLoad;
                  string s = DownloadPage( sUrl, out timeToLoad );
                  evohtmltopdf.SaveImageFromHtmlStringToFile( s, ImageFormat.Jpeg, sFileOut, url );
                }
                break;
            }

            ReqRespDNClient.Request.RecordErrMsg( "Helper.HandlePDFRequest (EVO-JPG)", String.Format( "Finished save of [{0}] from [{1}]", sFileOut, sLogUrl ) );
            bSucceeded = true;
          }
          catch ( System.Exception e )
          {
            ReqRespDNClient.Request.RecordErrMsg( "Helper.HandlePDFRequest (JPG)", String.Format( "Exception: {0}, Stack={1}, URL={2}", e.Message, e.StackTrace, sLogUrl ) );
            // After a failure the page is fetched once more, only to log its length and load time.
            // A null result ends the retries and leaves 0x80000008.
            rcToReturn = 0x80000008;
            TimeSpan timeToLoad;
            string s = DownloadPage( sUrl, out timeToLoad );
            long pageLen = -1;
            if ( null != s )
            {
              pageLen = s.Length;
            }
            else
              bSucceeded = true;

            ReqRespDNClient.Request.RecordErrMsg( "Helper.HandlePDFRequest (JPG)", String.Format( "DBG: pageLen={0}, pageLoad={1}ms", pageLen, timeToLoad.TotalMilliseconds ) );
          }
        } // FOR each TRY count
      } // JPG requested

      // Set up to generate PDF
      if ( ".pdf" == extension )
      {
        // Same two-attempt scheme as the JPEG branch. An extension other than .jpg, .jpeg or .pdf
        // runs neither branch, so nothing is written and 0 is returned.
        bool bSucceeded = false;
        for ( int nCount = 0; nCount < 2 && !bSucceeded; nCount++ )
        {
          try
          {
            rcToReturn = 0;
            PdfConverter evohtmltopdf = new PdfConverter();

            //set the license key
            evohtmltopdf.LicenseKey = "YOUR-EVOPDF-LICENSE-KEY";
            //parameters to create quality pdf
            evohtmltopdf.PdfSecurityOptions.CanCopyContent = true;
            evohtmltopdf.PdfSecurityOptions.CanPrint = true;
            evohtmltopdf.PdfDocumentOptions.JpegCompressionLevel = 8;
            evohtmltopdf.PdfDocumentOptions.EmbedFonts = false;
            evohtmltopdf.PdfDocumentOptions.ShowFooter = false;
            evohtmltopdf.PdfDocumentOptions.ShowHeader = false;
            evohtmltopdf.PdfDocumentOptions.TopMargin = 10;
            evohtmltopdf.PdfDocumentOptions.RightMargin = 10;
            evohtmltopdf.PdfDocumentOptions.LeftMargin = 3;
            evohtmltopdf.PdfDocumentOptions.BottomMargin = 3;
            if ( 0 != nDesiredWidth )
              evohtmltopdf.HtmlViewerWidth = nDesiredWidth;
            evohtmltopdf.PdfDocumentOptions.PdfPageSize = PdfPageSize.Letter;
            evohtmltopdf.PdfDocumentOptions.LiveUrlsEnabled = false;
            evohtmltopdf.ConversionDelay = nDelay;
            evohtmltopdf.NavigationTimeout = 60;
            evohtmltopdf.JavaScriptEnabled = true;

            // Same SSID-to-cookie forwarding as in the JPEG branch.
            Uri rawUrl = new Uri( sUrl );
            String sessID = System.Web.HttpUtility.ParseQueryString( rawUrl.Query ).Get( "SSID" );
            if ( ( null != sessID ) && ( 0 != sessID.Length ) )
              evohtmltopdf.HttpRequestCookies.Add( "app_sessionid", sessID );

            ReqRespDNClient.Request.RecordErrMsg( "Helper.HandlePDFRequest (EVO-PDF)", String.Format( "Starting save of [{0}] from [{1}], try={2}", sFileOut, sLogUrl, nCount ) );
            switch ( nCount )
            {
              case 0:
                evohtmltopdf.SavePdfFromUrlToFile( sUrl, sFileOut );
                break;
              case 1:
                {
                  //if http
                  int i = sUrl.LastIndexOf( '/' );
                  string url = sUrl.Substring( 0, i + 1 );
                  TimeSpan timeToLoad;
                  string s = DownloadPage( sUrl, out timeToLoad );
                  evohtmltopdf.SavePdfFromHtmlStringToFile( s, sFileOut, url );
                }
                break;
            }

            ReqRespDNClient.Request.RecordErrMsg( "Helper.HandlePDFRequest (EVO-PDF)", String.Format( "Finished save of [{0}] from [{1}]", sFileOut, sLogUrl ) );
            bSucceeded = true;
          }
          catch ( System.Exception e )
          {
            ReqRespDNClient.Request.RecordErrMsg( "Helper.HandlePDFRequest (PDF)", String.Format( "Exception: {0}, Stack={1}, URL={2}, Attempt={3}", e.Message, e.StackTrace, sLogUrl, nCount ) );
            // Same post-failure page check as the JPEG branch: a null download stops the second
            // attempt.
            rcToReturn = 0x80000008;
            TimeSpan timeToLoad;
            string s = DownloadPage( sUrl, out timeToLoad );
            long pageLen = -1;
            if ( null != s )
            {
              pageLen = s.Length;
            }
            else
              bSucceeded = true;
            ReqRespDNClient.Request.RecordErrMsg( "Helper.HandlePDFRequest (PDF)", String.Format( "DBG: pageLen={0}, pageLoad={1}ms", pageLen, timeToLoad.TotalMilliseconds ) );
          }
        }
      } // PDF requested

      // Marks the entry finished on every path, so waiting requests stop polling and can reuse the
      // file for 15 seconds. Storing it again under the lock makes the final values visible to
      // them.
      rs.finishedTime = System.DateTime.Now;
      rs.bInProgress = false;
      lock ( m_pdfInProgress )
      {
        m_pdfInProgress[sCacheKey] = rs;
      }

      return rcToReturn;
    }
  }
}
