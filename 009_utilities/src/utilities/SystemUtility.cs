using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Dism;
using NativeWrapper;
using System.Security.Cryptography.X509Certificates;
using Excal;

namespace utilities {
}
