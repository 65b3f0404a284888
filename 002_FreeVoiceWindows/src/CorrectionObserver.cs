/*
 * Watches text it delivered into a focused control through UI Automation and reports one
 * word-level edit of that text. The constructor starts a dedicated MTA thread whose Run loop
 * executes queued actions; the async methods only enqueue work and return tasks.
 * CaptureAnchorAsync records the caret offset before delivery. StartAfterDeliveryAsync then waits
 * for the caret to advance by the delivered length, verifies the covered text and registers a
 * text-changed handler. Each event runs ChangedCore, which calls the corrected callback with the
 * changed word and then shuts the observer down. Dispose, session cancellation or losing the
 * target focus ends the loop, whose cleanup releases COM proxies and completes Completion.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using FreeVoice.Platform;
using UIA = Interop.UIAutomationClient;

namespace FreeVoice.Windows;

/// <summary>
/// Watches only runtime-owned text after delivery. Every UI Automation call runs on this
/// observer's own MTA worker thread. Public methods only queue work onto that thread.
/// </summary>
public sealed class CorrectionObserver : IDisposable
{
    /// <summary>
    /// Numeric UI Automation identifiers for the text pattern and the text-changed event, passed to
    /// GetCurrentPattern and to handler registration.
    /// </summary>
    private const int TextPatternId = 10014;
    private const int TextChangedId = 20015;
    private const UIA.TextPatternRangeEndpoint Start = UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start;
    private const UIA.TextPatternRangeEndpoint End = UIA.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End;
    private const UIA.TextUnit Character = UIA.TextUnit.TextUnit_Character;
    /// <summary>
    /// Per-instance tag written into every trace record, so evidence from overlapping observers can
    /// be told apart.
    /// </summary>
    private readonly string observerInstance = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Work items are run one at a time by the worker; this is the only route from other threads to
    /// the automation state.
    /// </summary>
    private readonly BlockingCollection<Action> queue = new();
    private readonly InputTarget target;
    private readonly string inserted;
    private readonly Action<string, string> corrected;
    /// <summary>
    /// Linked to the session token, so cancelling the session stops the worker loop just as Dispose
    /// does.
    /// </summary>
    private readonly CancellationTokenSource cancellation;
    private readonly CancellationToken token;
    private readonly Thread worker;
    /// <summary>
    /// Guards disposed, cancellation and queue, so Dispose cannot cancel or complete objects that
    /// the worker's cleanup has already disposed.
    /// </summary>
    private readonly object lifetimeGate = new();
    /// <summary>
    /// Set by the worker as its last cleanup step, after pending work has been cancelled.
    /// Continuations run asynchronously, so awaiting code does not run on the worker.
    /// </summary>
    private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Owns COM proxies that must outlive a single operation. It is created and disposed on the
    /// worker in Run, and disposing it releases them.
    /// </summary>
    private ObserverComLifetime? lifetime;
    private UIA.IUIAutomation? automation;
    private UIA.IUIAutomationElement? element;
    /// <summary>
    /// Holds the capture-time range from the document start to the caret at first. It is later
    /// replaced by the confirmed range over the delivered text.
    /// </summary>
    private UIA.IUIAutomationTextRange? anchor;
    private UIA.IUIAutomationTextPattern? pattern;
    private NativeEventHandler? handler;
    /// <summary>
    /// Number of characters between the document start and the caret when the anchor was captured.
    /// </summary>
    private int caretOffset;
    /// <summary>
    /// 0 while live and 1 once Dispose or the worker's cleanup has run. It is read with Volatile
    /// and set with Interlocked or Volatile.Write.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Volatile because other threads read it through HasSafeFocus while the worker clears it.
    /// </summary>
    private volatile bool safeFocus = true;
    /// <summary>
    /// Read and written only on the worker; becomes true once the text-changed handler is added.
    /// </summary>
    private bool registered;

    public event Action<object?>? Evidence;
    public Task Completion => completion.Task;
    /// <summary>
    /// False once a focus check has failed or the observer has shut down.
    /// </summary>
    public bool HasSafeFocus => safeFocus && Volatile.Read(ref disposed) == 0;

    public CorrectionObserver(InputTarget target, string inserted, Action<string, string> corrected, CancellationToken sessionToken = default)
    {
        this.target = target;
        this.inserted = inserted;
        this.corrected = corrected;
        // A linked source lets Dispose cancel this observer without cancelling the session.
        cancellation = CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
        token = cancellation.Token;
        worker = new Thread(Run) { IsBackground = true, Name = "Free Voice own-range observer" };
        // The apartment must be set before Start. The thread then runs Run until cancellation or
        // focus loss.
        worker.SetApartmentState(ApartmentState.MTA);
        worker.Start();
    }

    /// <summary>
    /// Does nothing when no one listens to Evidence. Records the worker's id, the calling thread's
    /// id and the calling thread's apartment, which shows whether a call really ran on the worker.
    /// </summary>
    private void Trace(string operation, object? metadata = null)
        => Evidence?.Invoke(new
        {
            evidence = "uia-observer",
            id = observerInstance,
            operation,
            observerThread = worker.ManagedThreadId,
            callerThread = Environment.CurrentManagedThreadId,
            apartment = Thread.CurrentThread.GetApartmentState().ToString(),
            metadata
        });

    [DllImport("ole32.dll")]
    private static extern int CoGetApartmentType(out int apartmentType, out int qualifier);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    private ObserverComLifetime Scope() => new(Release);

    /// <summary>
    /// Release failures are traced instead of thrown, so cleanup of the remaining proxies
    /// continues.
    /// </summary>
    private void Release(object value)
    {
        try { Marshal.ReleaseComObject(value); }
        catch (Exception exception) { Trace("proxy-release-failed", new { exceptionType = exception.GetType().Name, hresult = exception.HResult }); }
    }

    private void Run()
    {
        // Created on the worker, so every proxy it owns is released on this thread.
        lifetime = Scope();
        try
        {
            TraceApartment("owner-native-apartment");
            while (!token.IsCancellationRequested)
            {
                // Waits at most 100 ms for work. While idle with the handler registered, each
                // timeout re-checks focus and leaves the loop as soon as the target loses it.
                if (queue.TryTake(out var action, 100)) action();
                else if (registered && !SafeFocusCore()) { safeFocus = false; return; }
            }
        }
        finally
        {
            // Disabled first, so native events arriving during teardown no longer post
            // ChangedCore.
            handler?.Disable();
            if (registered && handler is not null && element is not null && automation is not null)
            {
                try
                {
                    Trace("remove-handler");
                    automation.RemoveAutomationEventHandler(TextChangedId, element, handler);
                    registered = false;
                    Trace("removed-handler");
                }
                catch (Exception exception) { Trace("remove-handler-failed", new { exceptionType = exception.GetType().Name, hresult = exception.HResult }); }
            }
            // Fields are cleared before the lifetime releases the proxies they point to.
            handler = null;
            anchor = null;
            pattern = null;
            element = null;
            automation = null;
            safeFocus = false;
            lifetime.Dispose();
            lifetime = null;
            // Setting disposed, cancelling and completing the queue under the lock makes later
            // Enqueue calls fail fast. It also keeps Dispose from acting a second time.
            lock (lifetimeGate)
            {
                Volatile.Write(ref disposed, 1);
                cancellation.Cancel();
                queue.CompleteAdding();
            }
            while (queue.TryTake(out var pending)) pending();
            Trace("owner-complete");
            // Disposed under the lock; Dispose now sees disposed already set and returns before
            // touching them.
            lock (lifetimeGate)
            {
                cancellation.Dispose();
                queue.Dispose();
            }
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// Wraps work in a task that the worker completes with the action's result or exception. After
    /// disposal, or when the queue is completed or disposed, the task comes back cancelled instead
    /// of throwing.
    /// </summary>
    private Task<T> Enqueue<T>(Func<T> action)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (Volatile.Read(ref disposed) != 0) { result.TrySetCanceled(); return result.Task; }
        try
        {
            if (!queue.TryAdd(() =>
            {
                // Work that reaches the worker after cancellation is cancelled, not run.
                if (token.IsCancellationRequested) result.TrySetCanceled(token);
                else try { result.TrySetResult(action()); } catch (Exception exception) { result.TrySetException(exception); }
            })) result.TrySetCanceled();
        }
        catch (ObjectDisposedException) { result.TrySetCanceled(); }
        catch (InvalidOperationException) { result.TrySetCanceled(); }
        return result.Task;
    }

    /// <summary>
    /// The returned task is dropped, so failures of the action go unobserved.
    /// </summary>
    private void Post(Action action) => Enqueue(() => { action(); return true; });

    /// <summary>
    /// Created lazily on first use on the worker and owned by the long-lived lifetime.
    /// </summary>
    private UIA.IUIAutomation Automation => automation ??= lifetime!.Own<UIA.IUIAutomation>(new UIA.CUIAutomationClass());

    /// <summary>
    /// All conditions must hold: the target window is in the foreground, the process matches, the
    /// field is not a password field, and the focused element's runtime id equals the recorded one.
    /// A missing recorded id fails the check.
    /// </summary>
    private bool Matches(UIA.IUIAutomationElement focus)
        => GetForegroundWindow() == target.Window
            && focus.CurrentProcessId == target.ProcessId
            && focus.CurrentIsPassword == 0
            && target.RuntimeId is not null
            && focus.GetRuntimeId().SequenceEqual(target.RuntimeId);

    /// <summary>
    /// A range whose start equals its end is a bare caret with no selected text.
    /// </summary>
    private static bool Collapsed(UIA.IUIAutomationTextRange range) => range.CompareEndpoints(Start, range, End) == 0;

    /// <summary>
    /// Intended to run before delivery; it records where the caret stands so the delivered text can
    /// later be located by offset.
    /// </summary>
    public Task<bool> CaptureAnchorAsync() => Enqueue(CaptureAnchorCore);

    /// <summary>Test-only endpoint arithmetic probe run on the owning observer thread before native dictation owns the caret.</summary>
    public Task DiagnoseBoundedEndpointsAsync() => Enqueue(() =>
    {
        // Throws without an Evidence listener, because results are reported only through traces.
        if (Evidence is null) throw new InvalidOperationException("Test evidence is required.");
        // Tries increasingly large backward moves, and each pass uses its own scope so its proxies
        // are released when the pass ends.
        foreach (var movement in new[] { -1, -64, -1024 })
        {
            string step = "diagnostic-focus";
            using var diagnosticLifetime = Scope();
            try
            {
                token.ThrowIfCancellationRequested();
                var currentFocus = diagnosticLifetime.Own(Automation.GetFocusedElement());
                if (!Matches(currentFocus))
                {
                    Trace("endpoint-diagnostic-rejected", new { movement, step = "focus-guard" });
                    break;
                }
                step = "diagnostic-pattern";
                var diagnosticPattern = diagnosticLifetime.Own((UIA.IUIAutomationTextPattern)currentFocus.GetCurrentPattern(TextPatternId));
                step = "diagnostic-selection";
                var diagnosticSelection = diagnosticLifetime.Own(diagnosticPattern.GetSelection());
                if (diagnosticSelection.Length != 1)
                {
                    Trace("endpoint-diagnostic-rejected", new { movement, step = "selection-count" });
                    break;
                }
                var diagnosticRange = diagnosticLifetime.Own(diagnosticSelection.GetElement(0));
                if (!Collapsed(diagnosticRange))
                {
                    Trace("endpoint-diagnostic-rejected", new { movement, step = "selection-guard" });
                    break;
                }
                step = "diagnostic-move";
                // Moves the range start back, then checks that the live selection is still a caret
                // at that range's end, i.e. that moving the range did not move the caret.
                int moved = diagnosticRange.MoveEndpointByUnit(Start, Character, movement);
                step = "diagnostic-verify-caret";
                var verificationSelection = diagnosticLifetime.Own(diagnosticPattern.GetSelection());
                var verificationRange = verificationSelection.Length == 1
                    ? diagnosticLifetime.Own(verificationSelection.GetElement(0)) : null;
                bool pointAtSpan = verificationRange is not null && Collapsed(verificationRange)
                    && diagnosticRange.CompareEndpoints(End, verificationRange, Start) == 0;
                Trace("endpoint-diagnostic-result", new { movement, moved, pointAtSpan });
                // Stops at the first movement that disturbed the caret, and rejections also stop
                // the loop. Exceptions are traced and the next movement is tried.
                if (!pointAtSpan) break;
            }
            catch (Exception exception)
            {
                Trace("endpoint-diagnostic-rejected", new { movement, step, exceptionType = exception.GetType().Name, hresult = exception.HResult, method = FailureMethods(exception) });
            }
        }
        return true;
    });

    private bool CaptureAnchorCore()
    {
        // step names the stage reached, so a trace from the catch shows where the failure
        // happened.
        string step = "focused-element";
        // Proxies obtained here are released on return unless they are transferred to the
        // long-lived lifetime.
        using var captureLifetime = Scope();
        try
        {
            Trace("capture-anchor");
            var focus = captureLifetime.Own(Automation.GetFocusedElement());
            TraceApartment("anchor-native-apartment");
            step = "focus-identity";
            int processId = focus.CurrentProcessId;
            bool password = focus.CurrentIsPassword != 0;
            int[] runtimeId = focus.GetRuntimeId();
            bool runtimeMatches = target.RuntimeId is not null && runtimeId.SequenceEqual(target.RuntimeId);
            Trace("anchor-focus-metadata", new
            {
                expectedProcessId = target.ProcessId,
                actualProcessId = processId,
                password,
                expectedRuntimeId = target.RuntimeId,
                actualRuntimeId = runtimeId,
                runtimeIdMatches = runtimeMatches
            });
            // Rejecting focus also clears safeFocus, so HasSafeFocus reports false right away.
            if (!Matches(focus))
            {
                Trace("anchor-rejected", new { step = "focus-guard" });
                safeFocus = false;
                return false;
            }
            step = "text-pattern";
            var textPattern = captureLifetime.Own((UIA.IUIAutomationTextPattern)focus.GetCurrentPattern(TextPatternId));
            step = "selection-get";
            var selection = captureLifetime.Own(textPattern.GetSelection());
            Trace("anchor-selection-acquired", new { selectionCount = selection.Length });
            if (selection.Length != 1)
            {
                Trace("anchor-rejected", new { step = "selection-count", selectionCount = selection.Length });
                return false;
            }
            var range = captureLifetime.Own(selection.GetElement(0));
            step = "selection-compare-endpoints";
            bool collapsed = Collapsed(range);
            Trace("anchor-selection-metadata", new { selectionCount = selection.Length, collapsed });
            if (!collapsed)
            {
                Trace("anchor-rejected", new { step = "selection-not-collapsed" });
                return false;
            }
            Trace("anchor-offset-range-acquired");
            step = "caret-offset-move";
            // Moving the start back by the largest count stops at the document start and returns a
            // negative count. A caret after 12 characters gives -12, and therefore a caretOffset
            // of 12.
            int movedToStart = range.MoveEndpointByUnit(Start, Character, -int.MaxValue);
            Trace("anchor-endpoint-metadata", new { movedToStart });
            // A positive count is the wrong direction, and int.MinValue cannot be negated without
            // overflow.
            if (movedToStart == int.MinValue || movedToStart > 0)
            {
                Trace("anchor-rejected", new { step = "invalid-endpoint-movement" });
                return false;
            }
            step = "caret-offset-verify-selection";
            // The selection is read again to prove the live caret still sits at the range's end.
            // Otherwise the offset could belong to a caret that moved in the meantime.
            var verificationSelection = captureLifetime.Own(textPattern.GetSelection());
            var verificationRange = verificationSelection.Length == 1
                ? captureLifetime.Own(verificationSelection.GetElement(0))
                : null;
            bool verificationCollapsed = verificationRange is not null && Collapsed(verificationRange);
            bool pointAtSpan = verificationCollapsed
                && range.CompareEndpoints(End, verificationRange!, Start) == 0;
            Trace("anchor-offset-verification-metadata", new
            {
                selectionCount = verificationSelection.Length,
                verificationCollapsed,
                pointAtSpan
            });
            if (!pointAtSpan || !Matches(focus))
            {
                Trace("anchor-rejected", new { step = "caret-changed-during-offset" });
                return false;
            }
            // Transfer hands these proxies to the long-lived lifetime so they survive the using
            // scope; everything else is released when the scope ends.
            caretOffset = -movedToStart;
            element = captureLifetime.Transfer(focus, lifetime!);
            pattern = captureLifetime.Transfer(textPattern, lifetime!);
            anchor = captureLifetime.Transfer(range, lifetime!);
            Trace("anchor-accepted");
            return true;
        }
        catch (Exception exception)
        {
            Trace("anchor-rejected", new
            {
                layer = "exception",
                step,
                exceptionType = exception.GetType().Name,
                hresult = exception.HResult,
                method = FailureMethods(exception)
            });
            return false;
        }
    }

    /// <summary>Supported confirmation is known automation element + exact text pattern + combined selection
    /// endpoint check + read-only range.GetText(length) congruent with the accepted insertion.</summary>
    public Task<bool> StartAfterDeliveryAsync() => Enqueue(() =>
    {
        // Requires a successful CaptureAnchorAsync first.
        if (anchor is null || pattern is null || element is null) { Trace("confirmation-rejected", new { step = "missing-anchor" }); return false; }
        string step = "confirm-focus";
        try
        {
            // Polls up to 240 times, 50 ms apart (about 12 seconds of waiting), for the delivered
            // text to appear.
            for (int attempt = 0; attempt < 240; attempt++)
            {
                token.ThrowIfCancellationRequested();
                // Selection is unique to one element; window+process alone would make an avoidable ABA hijack possible.
                step = "confirm-focus";
                if (!SafeFocusCore())
                {
                    Trace("confirmation-rejected", new { step = "focus-changed" });
                    safeFocus = false;
                    return false;
                }
                using var confirmationLifetime = Scope();
                step = "confirm-selection";
                var selection = confirmationLifetime.Own(pattern.GetSelection());
                if (selection.Length != 1)
                {
                    Trace("confirmation-rejected", new { step = "selection-count", selectionCount = selection.Length });
                    return false;
                }
                var textSelection = confirmationLifetime.Own(selection.GetElement(0));
                if (!Collapsed(textSelection))
                {
                    Trace("confirmation-rejected", new { step = "selection-not-collapsed" });
                    return false;
                }
                // Uses the same offset measurement as at capture, on a range that is then reused
                // as the caret position.
                int currentCaret = textSelection.MoveEndpointByUnit(Start, Character, -int.MaxValue);
                if (currentCaret > 0 || currentCaret == int.MinValue) return false;
                // Waits until the caret stands exactly inserted.Length past the captured offset.
                // With offset 12 and 11 inserted characters, only a caret at 23 passes.
                if (!CorrectionRangePolicy.CanReadDeliveredRange(caretOffset, -currentCaret, inserted.Length))
                {
                    if (token.WaitHandle.WaitOne(50)) token.ThrowIfCancellationRequested();
                    continue;
                }
                step = "confirm-document-endpoint";
                var document = confirmationLifetime.Own(pattern.DocumentRange);
                // Collapses the document range at the document start, then moves its start forward
                // by the captured offset. A shorter move means the text before the insertion
                // changed.
                document.MoveEndpointByRange(End, document, Start);
                int movedFromEnd = document.MoveEndpointByUnit(Start, Character, caretOffset);
                if (movedFromEnd != caretOffset)
                {
                    Trace("confirmation-rejected", new { step = "endpoint-movement-mismatch", expectedOffset = caretOffset, movedFromEnd });
                    return false;
                }
                // Extends the end to the caret, so the range covers the characters from the
                // captured offset up to the caret.
                document.MoveEndpointByRange(End, textSelection, End);
                // The caret and focus are checked once more just before reading, so the read does
                // not happen after the caret has moved.
                var verificationSelection = confirmationLifetime.Own(pattern.GetSelection());
                var verificationRange = verificationSelection.Length == 1
                    ? confirmationLifetime.Own(verificationSelection.GetElement(0))
                    : null;
                if (verificationRange is null || !Collapsed(verificationRange)
                    || textSelection.CompareEndpoints(End, verificationRange, Start) != 0 || !SafeFocusCore())
                {
                    Trace("confirmation-rejected", new { step = "caret-changed-before-read" });
                    return false;
                }
                step = "confirm-own-range";
                Trace("read-own-range", new { readLength = inserted.Length });
                // Read-only check that the covered text equals the delivered text.
                string found = document.GetText(inserted.Length);
                if (found == inserted)
                {
                    // The verified range replaces the capture-time anchor for later reads.
                    anchor = confirmationLifetime.Transfer(document, lifetime!);
                    // Native events only post ChangedCore to the queue, so reading the range
                    // happens on the worker.
                    handler = new NativeEventHandler(() => Post(ChangedCore));
                    step = "add-handler";
                    Trace("add-handler");
                    // Registered on this element only, with no cache request.
                    Automation.AddAutomationEventHandler(TextChangedId, element, UIA.TreeScope.TreeScope_Element, null, handler);
                    registered = true;
                    Trace("added-handler");
                    return true;
                }
                // The text may still be arriving, so the loop waits and tries again.
                if (token.WaitHandle.WaitOne(50)) token.ThrowIfCancellationRequested();
            }
            Trace("confirmation-rejected", new { step = "own-range-confirmation-timeout" });
        }
        catch (OperationCanceledException)
        {
            Trace("confirmation-canceled");
        }
        catch (Exception exception)
        {
            Trace("confirmation-rejected", new
            {
                layer = "exception",
                step,
                exceptionType = exception.GetType().Name,
                hresult = exception.HResult,
                method = FailureMethods(exception)
            });
        }
        return false;
    });

    private bool SafeFocusCore()
    {
        // Copied once into a local. Returns false when cancelled or before an anchor element has
        // been accepted.
        var currentElement = element;
        if (token.IsCancellationRequested || currentElement is null) return false;
        using var currentLifetime = Scope();
        try
        {
            var focus = currentLifetime.Own(Automation.GetFocusedElement());
            if (Matches(focus)) return true;
            Trace("observer-focus-rejected", new { layer = "identity-or-password" });
            return false;
        }
        catch (Exception exception)
        {
            Trace("observer-focus-rejected", new { layer = "exception", exceptionType = exception.GetType().Name, hresult = exception.HResult });
            return false;
        }
    }

    private void ChangedCore()
    {
        // Losing focus ends the observer.
        if (!SafeFocusCore()) { safeFocus = false; Dispose(); return; }
        try
        {
            // Reads the delivered length plus up to 48 characters, capped at 256.
            int readLength = CorrectionRangePolicy.ReadLimit(inserted.Length);
            Trace("read-changed-own-range", new { readLength });
            string text = anchor!.GetText(readLength);
            // A single changed word reports one correction and ends the observer. Other edits
            // leave it watching, and any exception ends it.
            if (CorrectionRangePolicy.ChangedWord(inserted, text) is (var original, var replacement) && !token.IsCancellationRequested)
            {
                corrected(original, replacement);
                Dispose();
            }
        }
        catch (Exception)
        {
            Dispose();
        }
    }

    /// <summary>
    /// Only signals shutdown; the worker then releases the COM proxies and completes Completion.
    /// Repeated calls have no effect.
    /// </summary>
    public void Dispose()
    {
        lock (lifetimeGate)
        {
            if (Interlocked.CompareExchange(ref disposed, 1, 0) != 0) return;
            safeFocus = false;
            cancellation.Cancel();
            queue.CompleteAdding();
        }
    }

    /// <summary>
    /// Lists declaring type and method names from the exception's stack trace, built only when
    /// someone listens to Evidence.
    /// </summary>
    private string[]? FailureMethods(Exception exception) => Evidence is null
        ? null
        : new StackTrace(exception).GetFrames()?.Select(frame =>
        {
            var method = frame.GetMethod();
            return $"{method?.DeclaringType?.FullName}.{method?.Name}";
        }).ToArray();

    private void TraceApartment(string operation)
    {
        if (Evidence is null) return;
        // Records the COM apartment type of the current thread together with the returned HRESULT.
        int hr = CoGetApartmentType(out int apartmentType, out int qualifier);
        Trace(operation, new { hresult = hr, apartmentType, qualifier });
    }

    /// <summary>
    /// Exposed to COM so UI Automation can call it back.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class NativeEventHandler : UIA.IUIAutomationEventHandler
    {
        private Action? callback;

        public NativeEventHandler(Action callback) => this.callback = callback;

        public void HandleAutomationEvent(UIA.IUIAutomationElement sender, int eventId)
        {
            // Ignores other event ids. After Disable the callback is null, so later events do
            // nothing.
            if (eventId == TextChangedId) Volatile.Read(ref callback)?.Invoke();
        }

        public void Disable() => Interlocked.Exchange(ref callback, null);
    }
}
