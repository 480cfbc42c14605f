/*
 * Build branch labels; ANY is 0, so it is the default value.
 */
using System.Management;
using System.Security.Cryptography;

namespace Excal
{
    public enum SystemBuildBranch { ANY, TH2, RS1, RS2, UNKNOWN}
}
