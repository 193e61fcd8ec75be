using System;
using System.Reflection;

namespace TelviVia.Contracts._Shared;

// Consumer side of the contract reward XP check. The upgrades API type is
// found through the supplied lookup; its version constant and
// CanAwardContractRewardXp() are checked once and the method is bound as a
// Func<bool>. A renamed or re-typed member is reported once through
// shapeChanged; a runtime failure of the check through payCheckFailed.
internal sealed class ContractRewardXpBridge
{
    // Names the upgrades API is looked up by.
    internal const string ApiTypeName = "ZENRIRIXUpgrades.ProgressionApi";
    /// <summary>
    /// Checked for a value equal to Version; any other value counts as a changed shape.
    /// </summary>
    internal const string VersionFieldName = "ContractRewardXpVersion";
    internal const string CanAwardMethodName = "CanAwardContractRewardXp";
    internal const int Version = 1;

    private const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    private readonly Func<Type> _findApiType;
    private readonly Action<string> _shapeChanged;
    private readonly Action<Exception> _payCheckFailed;

    private bool _settled;
    private Func<bool> _canAward;

    internal ContractRewardXpBridge(Func<Type> findApiType, Action<string> shapeChanged, Action<Exception> payCheckFailed)
    {
        _findApiType = findApiType;
        _shapeChanged = shapeChanged;
        _payCheckFailed = payCheckFailed;
    }

    // An absent upgrades API means "cannot pay"; the lookup is tried again
    // on the next call.
    internal bool CanPay()
    {
        if (!_settled)
        {
            var type = _findApiType();
            if (type is null) return false;

            // Settled once a type is found: after that Bind never runs again, and a shape mismatch
            // disables paying for the whole session.
            _settled = true;
            _canAward = Bind(type);
        }

        if (_canAward is null) return false;

        try
        {
            // Called on every check, since the upgrades mod can change its answer during a
            // session.
            return _canAward();
        }
        catch (Exception exception)
        {
            _payCheckFailed?.Invoke(exception);
            return false;
        }
    }

    // Pays only when the settlement allowed it and the upgrades API still can.
    internal bool Pay(bool settleMayPay, string actionId, int amount, Func<string, int, bool> publish)
        => settleMayPay && CanPay() && publish(actionId, amount);

    private Func<bool> Bind(Type apiType)
    {
        var version = apiType.GetField(VersionFieldName, AnyMember);
        // A type that has neither member is treated as not the API, without a shape warning.
        if (version is null && apiType.GetMember(CanAwardMethodName, MemberTypes.Method, AnyMember).Length == 0) return null; // plainly not the API

        // Exact binding with no parameters, so an overload that takes arguments does not match.
        var method = apiType.GetMethod(CanAwardMethodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.ExactBinding, null, Type.EmptyTypes, null);
        string mismatch = null;
        // The version must be a compile-time int literal: GetRawConstantValue reads only
        // constants, and a static readonly field is reported as a mismatch.
        if (version is null || !version.IsPublic || !version.IsStatic || !version.IsLiteral || version.FieldType != typeof(int) || (int)version.GetRawConstantValue() != Version)
            mismatch = $"public const int {ApiTypeName}.{VersionFieldName} = {Version}";
        else if (method is null || method.ReturnType != typeof(bool))
            mismatch = $"public static bool {ApiTypeName}.{CanAwardMethodName}()";

        if (mismatch is not null)
        {
            _shapeChanged?.Invoke(mismatch);
            return null;
        }

        // Safe to bind here: method is non-null, static, parameterless and returns bool, so it
        // fits Func<bool>.
        return (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), method);
    }
}
