using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ElsaLor.Contracts;

/// <summary>
/// Walks a captured exception's chain into its flat DTO list — the exception and what it wraps —
/// outermost first, along with each error's ordered stack frames.
/// </summary>
/// <remarks>
/// The walk is shared, pure extraction kept beside the DTOs it produces, so layers holding an
/// actual <see cref="Exception"/> (the application use case recording the failure, the platform
/// recording a handled action error) produce the same chain without duplicating the traversal.
/// </remarks>
public static class ExceptionChain
{
    /// <summary>The deepest chain level walked; deeper (or cyclic) inner exceptions are dropped.</summary>
    public const int MaxDepth = 4;

    /// <summary>The most frames captured per exception; the innermost crash site is kept.</summary>
    public const int MaxFrames = 50;

    /// <summary>
    /// Builds the surfaced chain of <paramref name="exception"/>: the failure and its wrapped
    /// causes, outermost first, each with its ordered stack frames (innermost first).
    /// </summary>
    public static IReadOnlyList<ExceptionDto> Of(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var dtos = new List<ExceptionDto>();
        // Reference equality, not Equals, so an exception type that overrides equality cannot make
        // two distinct errors collapse, and a cycle through InnerException ends the walk.
        var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        // An explicit stack gives a depth-first walk: each cause is listed right after the error
        // wrapping it, before any of that error's later siblings.
        var pending = new Stack<(Exception Exception, int Depth)>();
        pending.Push((exception, 0));

        while (pending.Count > 0)
        {
            var (current, depth) = pending.Pop();
            if (!seen.Add(current))
                continue;

            dtos.Add(new ExceptionDto(
                Type: current.GetType().FullName ?? current.GetType().Name,
                Message: current.Message,
                Frames: FramesOf(current)));

            // The error at MaxDepth is still recorded; only its causes are dropped, so at most
            // five levels (0 through 4) appear.
            if (depth >= MaxDepth)
                continue;

            if (current is AggregateException aggregate)
            {
                // Flatten lifts nested aggregates' inners to one level; pushing them in reverse
                // makes the stack pop them in their original order, so siblings stay in the same
                // order as the aggregate's list.
                foreach (var inner in aggregate.Flatten().InnerExceptions.Reverse())
                    pending.Push((inner, depth + 1));
            }
            else if (current.InnerException is { } inner)
            {
                pending.Push((inner, depth + 1));
            }
        }

        return dtos;
    }

    private static List<StackFrameDto> FramesOf(Exception exception)
    {
        // needFileInfo: a PDB source location per frame; absent PDBs degrade to empty path/line/column.
        var trace = new StackTrace(exception, fNeedFileInfo: true);
        var frames = new List<StackFrameDto>();

        foreach (var frame in trace.GetFrames())
        {
            // The trace lists the throwing frame first, so stopping at the cap drops the outermost
            // callers and keeps the crash site.
            if (frames.Count >= MaxFrames)
                break;

            var method = frame.GetMethod();
            if (IsHidden(method))
                continue; // frame that opts out of stack traces, e.g. Task machinery helpers

            // An async method's stack shows its compiler-generated `MoveNext` state machine;
            // resolve it to the original user method so findings name the human code, not the generated one.
            var displayed = DisplayMethodOf(method);
            // The resolved async method can carry the hidden attribute even when its MoveNext does
            // not, so it is checked as well.
            if (!ReferenceEquals(displayed, method) && IsHidden(displayed))
                continue;

            frames.Add(new StackFrameDto(
                Function: displayed?.Name ?? "",
                Module: displayed?.DeclaringType?.FullName ?? "",
                File: frame.GetFileName() ?? "",
                Line: frame.GetFileLineNumber(),
                Column: frame.GetFileColumnNumber()));
        }

        return frames;
    }

    /// <summary>
    /// Resolves the compiler-generated state machine a frame shows to the user-declared async
    /// method that hosts it. Non-generated methods pass through unchanged; so does an embedded
    /// result-delegate <c>MoveNext</c>, whose nested declaring type is not a generated state
    /// machine.
    /// </summary>
    private static MethodBase? DisplayMethodOf(MethodBase? method)
    {
        if (method?.Name != "MoveNext")
            return method;

        var stateMachine = method.DeclaringType;
        var host = stateMachine?.DeclaringType;
        // MoveNext on a type nested in another type but without the compiler-generated mark, such
        // as a hand-written enumerator, stays as it is.
        if (host is null || !stateMachine!.IsDefined(typeof(CompilerGeneratedAttribute), inherit: false))
            return method;

        foreach (var candidate in host.GetMethods(
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            var declared = candidate.GetCustomAttribute<StateMachineAttribute>()?.StateMachineType;
            if (declared is not null && SameStateMachine(declared, stateMachine))
                return candidate;
        }

        // Returns the MoveNext frame unchanged when no host method claims this state machine.
        return method;
    }

    /// <summary>
    /// A state machine inside a generic method is itself generic; the attribute names the open type
    /// while the frame shows a closed one, so the generic definitions are compared.
    /// </summary>
    private static bool SameStateMachine(Type declared, Type actual)
        => declared == actual
           || (declared.IsGenericType && actual.IsGenericType
               && declared.GetGenericTypeDefinition() == actual.GetGenericTypeDefinition());

    private static bool IsHidden(MethodBase? method)
        => method is not null
           && (method.IsDefined(typeof(StackTraceHiddenAttribute), inherit: false)
               || (method.DeclaringType?.IsDefined(typeof(StackTraceHiddenAttribute), inherit: false) ?? false));
}
