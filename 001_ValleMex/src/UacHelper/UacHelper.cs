/*
 * Mirrors Windows security-token types, with each enum value and field matching the native
 * definition of the same name, so impersonation level, elevation state, elevation type and
 * integrity label can be held in managed code.
 */
using System;

namespace UacHelper
{
    public enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous = 0,
        SecurityIdentification = 1,
        SecurityImpersonation = 2,
        SecurityDelegation = 3
    }

    public struct SID_AND_ATTRIBUTES
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    public struct TOKEN_ELEVATION
    {
        public int TokenIsElevated;
    }

    public enum TOKEN_ELEVATION_TYPE
    {
        TokenElevationTypeDefault = 1,
        TokenElevationTypeFull = 2,
        TokenElevationTypeLimited = 3
    }

    public struct TOKEN_MANDATORY_LABEL
    {
        public SID_AND_ATTRIBUTES Label;
    }
}
