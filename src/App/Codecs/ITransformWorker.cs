/*
 * Disposable worker that is started by Run and reports whether it is running.
 */
using System;

#nullable enable

namespace App.Codecs;

internal interface ITransformWorker : IDisposable
{
    bool IsRunning { get; }
    void Run();
}
