using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.IO.Pipes;

namespace selsavio.ews {
  internal class ScheduledTaskIdQueue : IDisposable {
    private static string mPipeName = "SELSAVIO_PIPE_";
    private Thread mServerThread = null;
    private ManualResetEvent mStopEvent = null;

    public ManualResetEvent StopEvent {
      get { return mStopEvent; }
    }

    private object mTaskQueueLock = new object();
    // We cannot use Dictionary, because Items must be in order and must me dequeued from the same end.
    private Queue<string> mTaskQueue = new Queue<string>();
    private AutoResetEvent mTaskQueueChanged = new AutoResetEvent(false);

    public bool StartServer(ManualResetEvent stopEvent) {
      try {
        mStopEvent = stopEvent;
        mServerThread = new Thread(new ParameterizedThreadStart(server_thread_start));
        mServerThread.Start(stopEvent);
        return true;
      }
      catch (Exception) {
      }
      return false;
    }

    public void StopServer() {
      if (mStopEvent != null) {
        mStopEvent.Set();
      }
      if (mServerThread != null && mServerThread.IsAlive) {
        try {
          mServerThread.Join(3000);
          if (mServerThread.IsAlive) {
            mServerThread.Abort();
          }
        }
        catch (Exception) {
        }
      }
    }

    public bool SendToServer(string s) {
      bool retval = false;
      try {
        using (NamedPipeClientStream pipeStream = new NamedPipeClientStream(".",
                                                         ScheduledTaskIdQueue.mPipeName,
                                                         PipeDirection.Out, PipeOptions.Asynchronous)) {
          pipeStream.Connect(5000);
          if (pipeStream.IsConnected) {
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(pipeStream)) {
              sw.WriteLine(s);
            }
            retval = true;
          }
        }
      }
      catch (Exception) {
      }
      return retval;
    }

    public void EnqueueTaskRequest(string s) {
      try {
        // First normalize the scheduled task Id string
        //   1) all empty strings are the same... so let's queue only "" empty string to queue
        if (s == null) {
          s = "";
        }
        //   2) string comparison in enqueue and dequeue are respecting case sensitivity...
        //      so make them all Uppercase
        s = s.ToUpper();

        lock (mTaskQueueLock) {
          // Enqueue only if it is not yet there...
          if (!mTaskQueue.Contains(s)) {
            mTaskQueue.Enqueue(s);
            mTaskQueueChanged.Set();
          }
        }
      }
      catch (Exception) {
      }
    }

    public string DequeueTaskRequest() {
      string retv = null;
      try {
        lock (mTaskQueueLock) {
          if (mTaskQueue.Count > 0) {
            retv = mTaskQueue.Dequeue();
          }
        }
      }
      catch (Exception) {
        retv = null;
      }
      return retv;
    }

    // Returns null if the value is not available.
    public string PeekTaskRequest() {
      string retv = null;
      try {
        lock (mTaskQueueLock) {
          if (mTaskQueue.Count > 0) {
            // Do not remove it from the queue...
            retv = mTaskQueue.Peek();
          }
        }
      }
      catch (Exception) {
        retv = null;
      }
      return retv;
    }

    public string PeekTaskRequest(int WaitTimeOutMs) {
      string retv = null;

      mTaskQueueChanged.Reset();
      // first try...
      if ((retv = PeekTaskRequest()) != null) {
        return retv;
      }

      // second try, if there was some changes in queue (Event fired)
      int result = WaitHandle.WaitAny(new WaitHandle[] { mTaskQueueChanged, mStopEvent }, WaitTimeOutMs);
      if (result != 0) {
        return null;
      }
      return PeekTaskRequest();
    }

    private void server_thread_start(object args) {
      ManualResetEvent stopEvent = (ManualResetEvent)args;
      bool isRunning = false;

      do {
        try {
          isRunning = false;
          using (NamedPipeServerStream pipeStream = new NamedPipeServerStream(
                                                        mPipeName,
                                                        PipeDirection.In, 1,
                                                        PipeTransmissionMode.Message,
                                                        PipeOptions.Asynchronous)) {
            isRunning = true;
            IAsyncResult asyncWaitResult = pipeStream.BeginWaitForConnection(null, null);

            int waitResult = System.Threading.WaitHandle.WaitAny(new WaitHandle[] {
                                                                        asyncWaitResult.AsyncWaitHandle,
                                                                        stopEvent });
            if (waitResult != 0) {
              // Occures when stop event was issued, so exit from the loop immediately
              break;
            }
            pipeStream.EndWaitForConnection(asyncWaitResult);

            // We have some connection... let's see what the client wants...
            using (System.IO.StreamReader sr = new System.IO.StreamReader(pipeStream)) {
              string s;
              while ((s = sr.ReadLine()) != null) {
                // Enqueue the scheduled task ID to be processed.
                EnqueueTaskRequest(s);
                // process only first line...
                break;
              }
            }

            if (pipeStream.IsConnected) {
              pipeStream.Disconnect();
            }
          }
        }
        catch (Exception) {
        }
      } while (!stopEvent.WaitOne(isRunning ? 0 : 1000));
    }

    public void Dispose() {
      StopServer();
    }
  }
}
