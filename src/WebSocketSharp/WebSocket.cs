/*
 * Wraps a ClientWebSocket in an event-driven client. ConnectAsync starts one background receive
 * loop that connects, raises OnOpen, rebuilds fragmented frames into whole messages for OnMessage,
 * and raises OnClose when the server closes or the link fails. Send and CloseAsync share
 * send_lock, so outgoing data and the close handshake never overlap on the socket. Failures while
 * sending, connecting, receiving or running handlers reach the caller through OnError. CloseAsync
 * waits on receive_done, which the loop sets as it ends, and aborts the socket if that takes more
 * than 5 seconds.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebSocketSharp {
  // A websocket client with websocket-sharp's events, over the framework's ClientWebSocket.
  // The events are raised on a background task, like websocket-sharp does.
  public class WebSocket {
    readonly Uri uri;
    readonly ClientWebSocket socket = new ClientWebSocket();
    readonly object send_lock = new object();
    readonly ManualResetEventSlim receive_done = new ManualResetEventSlim(false);
    /// <summary>
    /// Flags that are 0 or 1, flipped with Interlocked.Exchange, so that connecting, closing and
    /// raising OnClose each happen at most once, even across threads.
    /// </summary>
    int started, closing, close_raised;

    public event EventHandler OnOpen;
    public event EventHandler<MessageEventArgs> OnMessage;
    public event EventHandler<ErrorEventArgs> OnError;
    public event EventHandler<CloseEventArgs> OnClose;

    public WebSocket(string url) {
      uri = new Uri(url);
    }

    public void ConnectAsync() {
      // Only the first call starts the loop; later calls do nothing.
      if (Interlocked.Exchange(ref started, 1) == 0)
        Task.Run(ReceiveLoop);
    }

    public void CloseAsync() {
      if (Interlocked.Exchange(ref closing, 1) != 0)
        return;
      // Runs on a task so the caller is not blocked. Holding send_lock keeps the close frame from
      // interleaving with a Send that is in progress.
      Task.Run(() => {
        lock (send_lock) {
          try {
            if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
              socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(5000);
            else
              socket.Abort();   // not connected yet: stops the connect
          }
          catch (Exception) {
            // Any failure in the close handshake falls back to aborting the socket.
            socket.Abort();
          }
        }
        // the receive loop ends when the server answers the close; don't wait for it forever
        if (started != 0 && !receive_done.Wait(5000))
          socket.Abort();
      });
    }

    public void Send(string data) {
      Send(Encoding.UTF8.GetBytes(data), WebSocketMessageType.Text);
    }

    // sends at once: the caller may reuse the array after the call
    public void Send(byte[] data) {
      Send(data, WebSocketMessageType.Binary);
    }

    /// <summary>
    /// Sends the whole array as one final frame and blocks until it is sent. The lock makes
    /// concurrent Sends go one after another. The error is raised after the lock is released, so
    /// OnError handlers run without holding it.
    /// </summary>
    void Send(byte[] data, WebSocketMessageType type) {
      string error = null;
      lock (send_lock) {
        // Sending before OnOpen, or after the close, raises OnError with this text instead of
        // throwing.
        if (socket.State != WebSocketState.Open)
          error = "The current state of the connection is not Open.";
        else {
          try {
            socket.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None).GetAwaiter().GetResult();
          }
          catch (Exception e) {
            error = e.Message;
          }
        }
      }
      if (error != null)
        RaiseError(error);
    }

    async Task ReceiveLoop() {
      try {
        await socket.ConnectAsync(uri, CancellationToken.None);
      }
      catch (Exception e) {
        // A connect that fails because CloseAsync aborted the socket is not reported as an error,
        // but OnClose is still raised.
        if (closing == 0)
          RaiseError("An error has occurred during a connect: " + e.Message);
        RaiseClose();
        return;
      }
      try {
        // Handler exceptions are caught, so a faulty handler does not stop the loop.
        OnOpen?.Invoke(this, EventArgs.Empty);
      }
      catch (Exception e) {
        RaiseError("An exception has occurred during the OnOpen event: " + e.Message);
      }

      // Messages longer than the buffer build up in message across reads. For example, a
      // 40000-byte text might arrive as reads of 16384, 16384 and 7232 bytes, the last with
      // EndOfMessage, and become one 40000-byte RawData.
      var buffer = new byte[16384];
      var message = new MemoryStream();
      try {
        while (true) {
          var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
          if (result.MessageType == WebSocketMessageType.Close)
            break;
          message.Write(buffer, 0, result.Count);
          if (!result.EndOfMessage)
            continue;
          var args = new MessageEventArgs(result.MessageType == WebSocketMessageType.Text ? Opcode.Text : Opcode.Binary,
                                          message.ToArray());
          // ToArray has already copied the bytes, so the args own their data. SetLength(0) reuses
          // the stream's capacity for the next message.
          message.SetLength(0);
          try {
            OnMessage?.Invoke(this, args);
          }
          catch (Exception e) {
            RaiseError("An exception has occurred during an OnMessage event: " + e.Message);
          }
        }
        // answer the server's close, if we did not start it
        lock (send_lock) {
          // CloseReceived means the server started the close. If CloseAsync started it, the
          // server's answer leaves another state, and nothing is sent here.
          if (socket.State == WebSocketState.CloseReceived)
            socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(5000);
        }
      }
      catch (Exception e) {
        // Errors caused by CloseAsync, such as an aborted receive, are not reported.
        if (closing == 0)
          RaiseError(e.Message);
      }
      RaiseClose();
    }

    void RaiseError(string message) {
      OnError?.Invoke(this, new ErrorEventArgs(message));
    }

    void RaiseClose() {
      // Set before the once-check, so CloseAsync's wait ends whichever path reaches here.
      receive_done.Set();
      if (Interlocked.Exchange(ref close_raised, 1) == 0)
        OnClose?.Invoke(this, new CloseEventArgs());
    }
  }

  public class MessageEventArgs : EventArgs {
    string data;

    public Opcode Type { get; }
    public byte[] RawData { get; }

    // the text of a text message (binary data read as UTF-8)
    public string Data {
      get {
        // Decoded on first use and then cached.
        if (data == null)
          data = Encoding.UTF8.GetString(RawData);
        return data;
      }
    }

    internal MessageEventArgs(Opcode type, byte[] raw_data) {
      Type = type;
      RawData = raw_data;
    }
  }

  public class ErrorEventArgs : EventArgs {
    public string Message { get; }

    internal ErrorEventArgs(string message) {
      Message = message;
    }
  }

  public class CloseEventArgs : EventArgs {
  }
}
