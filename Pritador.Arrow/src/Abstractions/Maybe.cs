namespace Pritador.Abstractions;

/// <summary>
/// A value that may be absent. The default instance holds no value.
/// </summary>
public readonly struct Maybe<T>
{
    private readonly T _value;
    private readonly bool _hasValue;

    public Maybe(T value)
    {
        _value = value;
        _hasValue = true;
    }

    public static Maybe<T> None => default;

    public bool TryGetValue(out T value)
    {
        value = _value;
        return _hasValue;
    }
}
