/*
 * Sends log calls to Sentry: info and warning messages become breadcrumbs, which Sentry attaches
 * to later captured events, while errors are captured as events of their own. The API helpers turn
 * request and response details into a context dictionary and route through these methods, with the
 * status code choosing info or error.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Sentry;
using X3FTester.Properties;

namespace X3FTester.Services;

public class LoggingService
{
    public void LogInfo(string message, Dictionary<string, object>? context = null)
    {
        FormatLogEntry("INFO", message, context);
        
        SentrySdk.AddBreadcrumb(
            message: message, 
            category: "info", 
            data: ToStringDictionary(context), 
            level: BreadcrumbLevel.Info
        );
    }

    public void LogWarning(string message, Dictionary<string, object>? context = null)
    {
        FormatLogEntry("WARN", message, context);
        
        SentrySdk.AddBreadcrumb(
            message: message, 
            category: "warning", 
            data: ToStringDictionary(context), 
            level: BreadcrumbLevel.Warning
        );
    }

    /// <summary>
    /// With an exception the event is built from it and the message string is not sent; without one
    /// the message becomes the event. Context reaches neither event.
    /// </summary>
    public void LogError(string message, Exception? ex = null, Dictionary<string, object>? context = null)
    {
        FormatLogEntry("ERROR", message, context);
        
        if (ex != null)
        {
            SentrySdk.CaptureException(ex);
        }
        else
        {
            SentrySdk.CaptureMessage(message, SentryLevel.Error);
        }
    }

    /// <summary>
    /// The payload is serialized with System.Text.Json, so it must be serializable; a null payload
    /// is left out.
    /// </summary>
    public void LogApiRequest(string method, string endpoint, object? payload = null)
    {
        var context = new Dictionary<string, object>
        {
            { "method", method },
            { "endpoint", endpoint }
        };

        if (payload != null)
        {
            context["payload"] = JsonSerializer.Serialize(payload);
        }

        LogInfo($"API Request: {method} {endpoint}", context);
    }

    public void LogApiResponse(string method, string endpoint, int statusCode, string responseBody, TimeSpan duration)
    {
        var context = new Dictionary<string, object>
        {
            { "method", method },
            { "endpoint", endpoint },
            { "statusCode", statusCode },
            { "durationMs", duration.TotalMilliseconds },
            { "responseBody", TruncateForLogging(responseBody, 500) }
        };

        var message = $"API Response: {method} {endpoint} -> {statusCode} ({duration.TotalMilliseconds:F0}ms)";
        
        // Only 2xx counts as success: 200 or 204 logs info, while 302 or 404 is captured as an
        // error.
        if (statusCode >= 200 && statusCode < 300)
        {
            LogInfo(message, context);
        }
        else
        {
            LogError(message, null, context);
        }
    }
    
    private string FormatLogEntry(string level, string message, Dictionary<string, object>? context)
    {
        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
        var contextStr = context != null ? " | " + JsonSerializer.Serialize(context) : "";
        var entry = $"[{timestamp}] [{level}] {message}{contextStr}";
        return entry;
    }

    /// <summary>
    /// Keeps the first maxLength characters and appends "...", e.g. a 600-character body becomes
    /// 503 characters; null and empty pass through.
    /// </summary>
    private string? TruncateForLogging(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value)) return value;
        return value.Length > maxLength ? value.Substring(0, maxLength) + "..." : value;
    }
    
    /// <summary>
    /// Breadcrumb data takes string values, so each value goes through ToString and null values
    /// become empty strings.
    /// </summary>
    private Dictionary<string, string>? ToStringDictionary(Dictionary<string, object>? context)
    {
        if (context == null) return null;

        var result = new Dictionary<string, string>();
        foreach (var kvp in context)
        {
            result[kvp.Key] = kvp.Value?.ToString() ?? "";
        }
        
        return result;
    }
}
