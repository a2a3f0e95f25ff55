/*
 * One audit entry per row: an action name plus optional user, counter, reference number and
 * details text.
 */
namespace TelnoMex.Core.Domain;

public class AuditLog
{
    public long Id { get; set; }

    public string Action { get; set; } = "";

    public string? UserName { get; set; }
    public string? Counter { get; set; }
    public string? RefNo { get; set; }
    public string? Details { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;
}
