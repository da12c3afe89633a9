/*
 * Treats two recipients as equal when Id, Name and PhoneNumber all match, so a send set holds each
 * distinct entry once.
 */
namespace Pritador.Fusion.Pipeline.Standard.Sms;

internal class SmsRecipientComparer : IEqualityComparer<SmsRecipient>
{
    public static readonly SmsRecipientComparer Default = new();
    
    public bool Equals(SmsRecipient? x, SmsRecipient? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null) return false;
        if (y is null) return false;

        return x.Id.Equals(y.Id) && x.Name == y.Name && x.PhoneNumber == y.PhoneNumber;
    }

    public int GetHashCode(SmsRecipient obj)
    {
        // Hashes the same three fields Equals compares, so equal recipients always share a hash
        // code.
        return HashCode.Combine(obj.Id, obj.Name, obj.PhoneNumber);
    }
}
