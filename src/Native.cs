/*
 * Helpers for Unity objects reached through Il2Cpp wrappers, where the managed wrapper can be
 * collected or the native object destroyed.
 */
using Il2CppInterop.Runtime;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace QuestFreecam;

internal static class Native
{
    public static bool Alive([NotNullWhen(true)] UnityEngine.Object? value)
    {
        if (value == null)
        {
            return false;
        }

        try
        {
            // WasCollected covers the wrapper; Unity's overloaded inequality then catches a
            // destroyed native object that is not reference-null.
            return !value.WasCollected && value != null;
        }
        catch (Exception error) when (Lost(error))
        {
            return false;
        }
    }

    public static bool Same(UnityEngine.Object? left, UnityEngine.Object? right)
    {
        try
        {
            return Alive(left) && Alive(right) && left == right;
        }
        catch (Exception error) when (Lost(error))
        {
            return false;
        }
    }

    /// <summary>
    /// Classifies an exception, unwrapped to its base, as a lost-object error: either a collected
    /// wrapper or an Il2Cpp exception whose message names MissingReferenceException.
    /// </summary>
    public static bool Lost(Exception error)
    {
        var exception = error.GetBaseException();
        return exception is ObjectCollectedException
            || (exception.GetType().Name == "Il2CppException"
                && exception.Message.Contains("MissingReferenceException", StringComparison.Ordinal));
    }

    /// <summary>
    /// Runs one cleanup step: lost-object errors are dropped silently, anything else is logged, and
    /// neither propagates.
    /// </summary>
    public static void Restore(Action action, Action<string> log)
    {
        try
        {
            action();
        }
        catch (Exception error) when (Lost(error))
        {
        }
        catch (Exception error)
        {
            log(error.GetBaseException().Message);
        }
    }
}
