/*
 * One Windows event: ids, timestamp, computer, named data, message and an optional ordered list of
 * data values.
 */
namespace Privedor.Guard.Collectors.Windows;
public sealed record WindowsEventRecord(long RecordId,int EventId,DateTimeOffset Timestamp,string? Computer,IReadOnlyDictionary<string,string> Data,string? Message,IReadOnlyList<string>? OrderedData=null);
