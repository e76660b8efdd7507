/*
 * Lists the three port identification outcomes: LansaRa, Other or Unknown.
 */
namespace LansaRa.Utility.Services;

public enum DormevanU24PortIdentification
{
    LansaRa,
    Other,
    Unknown
}
