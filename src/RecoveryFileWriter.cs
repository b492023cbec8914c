/*
 * Enqueue hands back a Write handle and starts the worker thread on demand. The worker sets the
 * handle's Error and Completed under the gate lock and pulses it, which is what IsCompleted, Wait
 * and RequireSuccess observe. Stop asks the worker to finish whatever is queued and then joins it;
 * a later Enqueue starts a new thread.
 */
using System.Collections.Generic;
using System.Threading;

namespace EtgMultiplayer {
// Recovery files are written in submission order on one background thread; callers may poll,
// wait for, or require the result of each write.
internal sealed class RecoveryFileWriter {
    internal sealed class Write {
        internal string Path; internal byte Kind; internal byte[] Payload;
        internal bool Completed; internal System.Exception Error;
    }
    private readonly object gate = new object();
    private readonly Queue<Write> pending = new Queue<Write>();
    private readonly System.Action<string, byte, byte[]> writeFile;
    private Thread worker;
    private bool stopping;

    internal RecoveryFileWriter(System.Action<string, byte, byte[]> writeFile) {
        this.writeFile = writeFile;
    }

    internal Write Enqueue(string path, byte kind, byte[] payload) {
        var item = new Write { Path = path, Kind = kind, Payload = payload };
        lock (gate) {
            pending.Enqueue(item);
            // Only Run clears worker, when it exits, so a later Enqueue restarts a thread. If a
            // thread is still draining the queue, the new item joins that queue.
            if (worker == null) {
                stopping = false;
                worker = new Thread(Run) { IsBackground = true, Name = "ETGM recovery writer" };
                worker.Start();
            }
            Monitor.PulseAll(gate);
        }
        return item;
    }

    internal bool IsCompleted(Write write) {
        bool done; lock (gate) done = write.Completed; return done;
    }

    internal void Wait(Write write) {
        lock (gate) while (!write.Completed) Monitor.Wait(gate);
    }

    internal void RequireSuccess(Write write) {
        Wait(write);
        if (write.Error != null)
            throw new System.IO.IOException("Recovery write failed: " + write.Path, write.Error);
    }

    internal void Stop() {
        Thread wait; lock (gate) { wait = worker; stopping = true; Monitor.PulseAll(gate); }
        if (wait != null) wait.Join();
    }

    private void Run() {
        while (true) {
            Write item;
            lock (gate) {
                while (pending.Count == 0 && !stopping) Monitor.Wait(gate);
                // The worker exits only once the queue is empty and Stop has been called, so items
                // queued after Stop are still written.
                if (pending.Count == 0) { worker = null; break; }
                item = pending.Dequeue();
            }
            System.Exception failed = null;
            // The write runs outside the lock, so callers that enqueue or poll are not held up by
            // file I/O. Any exception is kept for RequireSuccess instead of ending the thread.
            try { writeFile(item.Path, item.Kind, item.Payload); }
            catch (System.Exception e) { failed = e; }
            lock (gate) {
                item.Payload = null; item.Error = failed; item.Completed = true;
                Monitor.PulseAll(gate);
            }
        }
    }
}
}
