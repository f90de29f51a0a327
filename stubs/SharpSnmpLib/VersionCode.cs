// Stand-in for Lextm.SharpSnmpLib.VersionCode (package Lextm.SharpSnmpLib, not served here).
namespace Lextm.SharpSnmpLib { public enum VersionCode { V1 = 0, V2 = 1 } }
