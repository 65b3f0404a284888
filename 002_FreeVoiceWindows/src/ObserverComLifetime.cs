/*
 * Keeps objects owned by the thread that created it and, on Dispose, passes each one to the
 * supplied release callback, newest first. Own registers an object and Transfer moves the most
 * recent matching entry into another lifetime; every call from any other thread throws.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace FreeVoice.Windows;

public sealed class ObserverComLifetime : IDisposable
{
    private readonly int owner = Environment.CurrentManagedThreadId;
    private readonly List<object> values = [];
    private readonly Action<object> release;
    private bool disposed;
    public ObserverComLifetime(Action<object> release) => this.release = release;
    private void CheckOwner() { if (Environment.CurrentManagedThreadId != owner) throw new InvalidOperationException("COM lifetime owner mismatch."); }
    public T Own<T>(T value) where T : class { CheckOwner(); if (disposed) throw new ObjectDisposedException(nameof(ObserverComLifetime)); values.Add(value); return value; }
    public T Transfer<T>(T value, ObserverComLifetime destination) where T : class {
        CheckOwner(); if (disposed) throw new ObjectDisposedException(nameof(ObserverComLifetime));
        var index = values.FindLastIndex(v => ReferenceEquals(v, value));
        if (index < 0) throw new InvalidOperationException("COM reference is not owned.");
        // The destination takes ownership before the entry is removed here, so if the destination
        // throws (disposed, or wrong thread), the value stays owned by this lifetime.
        destination.Own(value); values.RemoveAt(index); return value;
    }
    public void Dispose()
    {
        CheckOwner(); if (disposed) return; disposed = true;
        // The finally clears the list even when release throws, so objects not yet released are
        // dropped rather than released by a later Dispose.
        try { for (var i = values.Count - 1; i >= 0; i--) release(values[i]); } finally { values.Clear(); }
    }
}
