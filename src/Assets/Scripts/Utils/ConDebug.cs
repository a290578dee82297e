/*
 * Wraps Unity's Debug logging in methods marked Conditional. Calls to Log, LogWarning, LogError
 * and LogException compile only when ENABLE_LOG is defined. The Critical variants compile only
 * when CRITICAL_LOG is defined. When the symbol is absent the call and its arguments disappear, so
 * interpolated messages are not even built.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

public static class ConDebug
{
    #region Logs

    [Conditional("ENABLE_LOG")]
    public static void Log(object message)
    {
        Debug.Log(message);
    }

    [Conditional("ENABLE_LOG")]
    public static void LogWarning(object message)
    {
        Debug.LogWarning(message);
    }

    [Conditional("ENABLE_LOG")]
    public static void LogError(object message)
    {
        Debug.LogError(message);
    }

    /// <summary>
    /// The same Debug.Log severity as Log is used; only the compile symbol differs.
    /// </summary>
    [Conditional("CRITICAL_LOG")]
    public static void LogCritical(object message)
    {
        Debug.Log(message);
    }

    [Conditional("CRITICAL_LOG")]
    public static void LogWarningCritical(object message)
    {
        Debug.LogWarning(message);
    }

    [Conditional("CRITICAL_LOG")]
    public static void LogErrorCritical(object message)
    {
        Debug.LogError(message);
    }

    [Conditional("ENABLE_LOG")]
    internal static void LogException(Exception ex)
    {
        Debug.LogException(ex);
    }

    [Conditional("CRITICAL_LOG")]
    internal static void LogExceptionCritical(Exception ex)
    {
        Debug.LogException(ex);
    }

    #endregion

}
