// Stand-in for LaunchDarkly's common SDK types, which NuGet doesn't serve here: the values that the
// stand-in client in LaunchDarkly.ClientSdk evaluates. A separate assembly, so that an isolated copy
// of the client shares these types with the first.
namespace LaunchDarkly.Sdk
{
    /// <summary>
    /// User the flags are evaluated for.
    /// </summary>
    public sealed class User
    {
        private User(string key)
        {
            Key = key;
        }

        /// <summary>
        /// Key
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// WithKey
        /// </summary>
        public static User WithKey(string key) => new User(key);
    }

    /// <summary>
    /// LdValue is the value of a flag; the default is null, which is false as a bool.
    /// </summary>
    public readonly struct LdValue
    {
        private readonly bool _value;

        private LdValue(bool value)
        {
            _value = value;
        }

        /// <summary>
        /// Of
        /// </summary>
        public static LdValue Of(bool value) => new LdValue(value);

        /// <summary>
        /// AsBool
        /// </summary>
        public bool AsBool => _value;
    }

    /// <summary>
    /// EvaluationReasonKind
    /// </summary>
    public enum EvaluationReasonKind
    {
        Fallthrough,
        Error,
    }

    /// <summary>
    /// EvaluationErrorKind
    /// </summary>
    public enum EvaluationErrorKind
    {
        ClientNotReady,
        FlagNotFound,
    }

    /// <summary>
    /// EvaluationReason tells why a flag has its value.
    /// </summary>
    public readonly struct EvaluationReason
    {
        /// <summary>
        /// EvaluationReason
        /// </summary>
        public EvaluationReason(EvaluationReasonKind kind, EvaluationErrorKind? errorKind)
        {
            Kind = kind;
            ErrorKind = errorKind;
        }

        /// <summary>
        /// Kind
        /// </summary>
        public EvaluationReasonKind Kind { get; }

        /// <summary>
        /// ErrorKind, set when Kind is Error.
        /// </summary>
        public EvaluationErrorKind? ErrorKind { get; }
    }

    /// <summary>
    /// EvaluationDetail is the value of a flag with the reason for it.
    /// </summary>
    public readonly struct EvaluationDetail<T>
    {
        /// <summary>
        /// EvaluationDetail
        /// </summary>
        public EvaluationDetail(T value, bool isDefaultValue, EvaluationReason reason)
        {
            Value = value;
            IsDefaultValue = isDefaultValue;
            Reason = reason;
        }

        /// <summary>
        /// Value
        /// </summary>
        public T Value { get; }

        /// <summary>
        /// IsDefaultValue is true when the caller's default was returned.
        /// </summary>
        public bool IsDefaultValue { get; }

        /// <summary>
        /// Reason
        /// </summary>
        public EvaluationReason Reason { get; }
    }
}
