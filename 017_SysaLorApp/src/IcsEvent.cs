/*
 * Plain mutable record of one calendar event, with Start and End in unix milliseconds.
 */
namespace SysaLor.App;

sealed class IcsEvent
{
    public string Id = "";
    public string Title = "";
    public long Start, End;          // unix ms
    public bool AllDay;
    public string Location = "";
    public string Join = "";
    public int Cal;
}
