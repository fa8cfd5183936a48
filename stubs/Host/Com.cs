// Host stand-in: the host's late-bound COM helpers.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        /// <summary>
        /// The running program registered under the ProgID. No program registers itself here, so
        /// this throws the COMException that Windows gives when none is running.
        /// </summary>
        public static object GetActiveObject(string progId) =>
            throw new COMException($"Operation unavailable: no running instance of {progId}", MK_E_UNAVAILABLE);
    }

    public static class ReflectionDynamicWrapperExtension
    {
        /// <summary>Late-bound access to the object's properties through reflection.</summary>
        public static dynamic Wrap(object target) => new PropertyWrapper(target);

        private sealed class PropertyWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object? result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
                return true;
            }
        }
    }
}
