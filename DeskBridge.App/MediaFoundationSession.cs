/*
 * Ties Media Foundation startup and shutdown to an object's lifetime: Start starts it, and
 * disposing shuts it down once.
 */
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace DeskBridge.App;

internal sealed class MediaFoundationSession : IDisposable
{
    private bool _disposed;

    private MediaFoundationSession()
    {
    }

    public static MediaFoundationSession Start()
    {
        MediaFactory.MFStartup(true).CheckError();
        return new MediaFoundationSession();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before shutting down, so a repeated Dispose skips MFShutdown even when the first
        // call failed.
        _disposed = true;
        try
        {
            MediaFactory.MFShutdown().CheckError();
        }
        catch (SharpGenException)
        {
        }
    }
}
