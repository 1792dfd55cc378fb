// Stand-in for the host platform's note-print engine (Kingdee.BOS.NotePrinting): declared, nothing used. Not the host's code; it only lets the library run here.
namespace Kingdee.BOS.NotePrinting
{
}
