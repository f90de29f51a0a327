/*
 * Toner reader of the add-printer window. The window only constructs it: toner levels reach the
 * window through the counter collection service, so this class has no members yet.
 */
namespace OjX.Core.Services
{
    public class SnmpTonerReader
    {
    }
}
