/*
 * Builds access control lists for the helper's pipe and mutex that grant full control only to the
 * given user and to the built-in Administrators group.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FocusPomodoro.Helper;

public static class WindowsSecurityPolicy
{
    public static PipeSecurity CreatePipeSecurity(SecurityIdentifier userSid)
    {
        var security = new PipeSecurity();
        // true blocks inheritance and false discards inherited rules, so only the two rules added
        // below apply.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(userSid, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(Administrators(), PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }

    public static MutexSecurity CreateMutexSecurity(SecurityIdentifier userSid)
    {
        var security = new MutexSecurity();
        // Same protection as the pipe: inherited rules are dropped, leaving only the user and
        // Administrators entries.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new MutexAccessRule(userSid, MutexRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(Administrators(), MutexRights.FullControl, AccessControlType.Allow));
        return security;
    }

    private static SecurityIdentifier Administrators() => new(WellKnownSidType.BuiltinAdministratorsSid, null);
}
