/*
 * Application hook that receives the decoded generic and tag-write requests.
 */
namespace Pritador.Logix;

public abstract class LogixServiceHandler
{
    public abstract Pritador.Cip.CipMessageStatus Generic(CipGenericRequest request);

    public abstract Pritador.Cip.CipMessageStatus WriteTag(CipDataTableWrite request);
}
