using System;

namespace TView
{
public class TViewExit
{
    public delegate void ShutdownCallbackDelegate();

    private bool shutting_down;

    private object _sync;
    private static volatile TViewExit instance;
    private static object syncRoot = new Object();

    private ShutdownCallbackDelegate bg;

    private TViewExit()
    {
        shutting_down = false;
        _sync = new object();
    }

    private static TViewExit Instance
    {
        get
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                        instance = new TViewExit();
                }
            }

            return instance;
        }
    }

    /// <summary>
    /// Lock-free add and remove by compare-and-swap: if another thread changed bg between the read
    /// and the swap, the loop retries against the new value.
    /// </summary>
    private event ShutdownCallbackDelegate ShutdownCallback
    {
        add
        {
            ShutdownCallbackDelegate original;
            ShutdownCallbackDelegate actual = bg;
            do
            {
                original = actual;
                ShutdownCallbackDelegate updated = (ShutdownCallbackDelegate)System.Delegate.Combine(original, value);
                actual = System.Threading.Interlocked.CompareExchange(ref bg, updated, original);
            } while (actual != original);
        }
        remove
        {
            ShutdownCallbackDelegate original;
            ShutdownCallbackDelegate actual = bg;
            do
            {
                original = actual;
                ShutdownCallbackDelegate updated = (ShutdownCallbackDelegate)System.Delegate.Remove(original, value);
                actual = System.Threading.Interlocked.CompareExchange(ref bg, updated, original);
            } while (actual != original);
        }
    }

    // Originally I had used a destructor to detect shutdown conditions.  However, I eventually found that
    // this is not always reliable, because for some reason destructors do not fire often enough, and skipping
    // over a destructor can cause many problems. (For example, the log file is not fully written, and lines
    // may be truncated).  I have decided to clean up by making an explicit call rather than assuming the
    // destructor will work as it would in Java. (or, hopefully, in C#).

    public static void AddCallback(ShutdownCallbackDelegate callback)
    {
        // After shutdown has begun, a late registration runs immediately because the combined
        // callback list has already been invoked.
        if (ShuttingDown)
        {
            try
            {
                callback();
            }
            catch (Exception e)
            {
                try
                {
                    Debug.log("Caught exception when doing immediate shutdown callback." + System.Environment.NewLine +
                        e.Message + System.Environment.NewLine +
                        e.StackTrace);
                }
                catch
                {
                }
            }
        }
        else
        {
            lock (Instance._sync)
            {
                Instance.ShutdownCallback += callback;
            }
        }
    }

    public static void RemoveCallback(ShutdownCallbackDelegate callback)
    {
        if (ShuttingDown)
        {
            return;
        }
        else
        {
            lock (Instance._sync)
            {
                Instance.ShutdownCallback -= callback;
            }
        }
    }

    /// <summary>
    /// The flag is set before taking the lock, so AddCallback calls from this point on run their
    /// callback directly instead of joining the list. An exception in one callback stops the rest
    /// of the combined list from running.
    /// </summary>
    public static void Shutdown()
    {
        Instance.shutting_down = true;
        lock (Instance._sync)
        {
            if (Instance.bg != null)
            {
                try
                {
                    Instance.bg();
                }
                catch (Exception e)
                {
                    try
                    {
                        Debug.log("Caught exception when doing shutdown." + System.Environment.NewLine +
                            e.Message + System.Environment.NewLine +
                            e.StackTrace);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }

    public static bool ShuttingDown
    {
        get { return Instance.shutting_down; }
    }
}
}
