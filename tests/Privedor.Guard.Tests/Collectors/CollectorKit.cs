/*
 * Shared helpers for the collector tests: bounded polling, collecting observed evidence after a
 * short settle delay, turning result objects into JSON so their properties can be read, and
 * reaching non-public instance fields and methods through reflection.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Privedor.Guard.Core;

namespace Privedor.Guard.Tests.Collectors;

static class Kit
{
    public static async Task<bool> Until(Func<bool> done, int seconds = 15)
    {
        // Polls every 50 ms until the condition holds or the deadline passes. The final done()
        // call decides the result, so a condition met during the last wait still returns true.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < end;) await Task.Delay(50);
        return done();
    }

    /// <summary>Waits for at least count pieces of evidence, then a little longer so a stray extra one is counted too.</summary>
    public static async Task<SecurityEvidence[]> Seen(ConcurrentQueue<SecurityEvidence> seen, int count)
    {
        await Until(() => seen.Count >= count);
        await Task.Delay(300);
        return [.. seen];
    }

    public static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    public static object? Field(object target, string name)
    {
        // Walks up the base types because a non-public lookup on the runtime type does not return
        // private fields declared by a base class.
        for (var type = target.GetType(); type is not null; type = type.BaseType)
            if (type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) is { } field) return field.GetValue(target);
        throw new MissingFieldException(target.GetType().Name, name);
    }

    public static object? Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);
}
