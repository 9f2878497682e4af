/*
 * Builds a subclass of UnknownDevice at run time for each numeric device type id, so devices of
 * types with no compiled class can still be created. CreateUknownDeviceType creates one in-memory
 * dynamic assembly and module on first use. It then defines a public type named "UnknownDevice_"
 * plus the id, whose constructor only forwards three arguments to the base, and caches the type
 * per id under a lock. DynamicSerializationContext maps ids to these types, recovers the id by
 * parsing the type name, and creates instances through Activator. Several of its other members
 * return null or pass their input through.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Prirorio.Model;

namespace Prirorio.Network
{
    public static class DeviceTypeBuilder
    {
        /// <summary>
        /// Both builders are shared by every generated type and are set together once, inside the
        /// cache lock.
        /// </summary>
        private static AssemblyBuilder _assemblymBuilder;
        private static ModuleBuilder _moduleBuilder;

        /// <summary>
        /// Called only while the UnknownDeviceTypes lock is held, so the null check cannot race
        /// with another thread.
        /// </summary>
        private static void GenerateAssemblyAndModule()
        {
            if (_assemblymBuilder == null)
            {

                AssemblyName assemblyName = new AssemblyName();
                assemblyName.Name = "DynamicDeviceTypes";
                // Run access keeps the assembly in memory only; it cannot be saved to disk.
                _assemblymBuilder =
                    System.Threading.Thread.GetDomain().DefineDynamicAssembly(assemblyName,
                        AssemblyBuilderAccess.Run);
                _moduleBuilder = _assemblymBuilder.DefineDynamicModule(_assemblymBuilder.GetName().Name, false);
            }
        }

        /// <summary>
        /// The emitted constructor, the base constructor lookup and the Activator call in
        /// CreateCaptureDevice all depend on this (id, name, machine) order.
        /// </summary>
        static readonly Type[] ConstructorParams = new Type[] { typeof(DeviceId), typeof(string), typeof(MachineId) };
        /// <summary>
        /// Cache keyed by net device type id that also serves as the lock, so each id gets exactly
        /// one type and no type name is defined twice in the module.
        /// </summary>
        private static readonly Dictionary<int, Type> UnknownDeviceTypes = new Dictionary<int, Type>();

        private static TypeBuilder CreateType(string typeName)
        {
            return _moduleBuilder.DefineType(typeName,
               TypeAttributes.Public |
               TypeAttributes.AutoClass |
               TypeAttributes.BeforeFieldInit,
               typeof(UnknownDevice),
               new Type[] { });
        }

        private static void CreateConstructor(TypeBuilder typeBuilder)
        {
            // Family | FamANDAssem combines to Public, as Activator.CreateInstance with arguments
            // only finds public constructors by default.
            ConstructorBuilder constructor = typeBuilder.DefineConstructor(
            MethodAttributes.Family | MethodAttributes.FamANDAssem |
                MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
            CallingConventions.Standard,
            ConstructorParams);

            // GetConstructor with a type array finds public instance constructors only; a base
            // without one makes type generation fail here.
            ConstructorInfo baseConstructorInfo = typeof(UnknownDevice).GetConstructor(ConstructorParams);
            if (baseConstructorInfo == null)
                throw new Exception("UnknownDevice doesn't have required constructor");

            ILGenerator il = constructor.GetILGenerator();

            // Pushes this and the three arguments in declaration order, then calls the base
            // constructor; the body does nothing else.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Ldarg_3);
            il.Emit(OpCodes.Call, baseConstructorInfo);

            il.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Example: id 7 yields a type named UnknownDevice_7, and GetNetDeviceType later parses
        /// that name back to 7.
        /// </summary>
        public static Type CreateUknownDeviceType(int deviceTypeId)
        {
            lock (UnknownDeviceTypes)
            {
                Type type;
                if (UnknownDeviceTypes.TryGetValue(deviceTypeId, out type))
                    return type;

                GenerateAssemblyAndModule();

                var typeBuilder = CreateType("UnknownDevice_" + deviceTypeId);

                CreateConstructor(typeBuilder);

                // Bakes the type; only after this can it be instantiated, and only then is it
                // cached.
                type = typeBuilder.CreateType();
                UnknownDeviceTypes[deviceTypeId] = type;
                return type;

            }
        }
    }



    public class DynamicSerializationContext : INetSerializationContext
    {
        public Services.IDeviceMetadataComparer DeviceMetadataComparer => null;

        public ICaptureDevice CreateCaptureDevice(DeviceId id, MachineId machine, int groupId, int localId)
        {
            // Returns null for any type not derived from UnknownDevice.
            if (!typeof(UnknownDevice).IsAssignableFrom(id.Type))
                return null;

            // The display name is the type name plus the id, e.g. "UnknownDevice_7 12".
            return (ICaptureDevice)Activator.CreateInstance(id.Type, id, $"{id.Type.Name} {id.Id}", machine);
        }

        public DeviceParameters CreateCaptureDeviceParameters(Type type, DeviceParameterDefinition definition)
        {
            return new UnknownDeviceParameters(definition);
        }

        public DeviceParameterDefinition ProcessDeviceParameterDefinition(DeviceParameterDefinition definition)
        {
            return definition;
        }

        public int GetNetDeviceType(Type type)
        {
            if (!typeof(UnknownDevice).IsAssignableFrom(type))
                return -1;

            // "UnknownDevice_7" splits into two parts and yields 7; a name with extra underscores
            // or another prefix yields -1.
            var parts = type.Name.Split('_');
            if (parts.Length != 2 || parts[0] != "UnknownDevice" ||
                !int.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture,
                    out var result))
                return -1;

            return result;
        }

        public Type GetDeviceType(int netDeviceType)
        {
            return DeviceTypeBuilder.CreateUknownDeviceType(netDeviceType);
        }

        public object GetExportSettingsSerializationProxy(object settings) => null;

        public object GetProcessingSettingsSerializationProxy(object settings) => null;

        public object GetStreamParametersSerializationProxy(object parameters) => null;

        public Events.DeviceDataFrame CreateStreamingFrameNotification(byte[] headerBytes, IStreamContainer frame,
            DeviceId deviceId, ulong streamId) => null;

        public DeviceRecordingMetadata ParseDeviceRecordingMetadata(DeviceId id, CaptureDevicePosition devicePosition,
            RecordedDeviceInfo deviceInfo, IntPtr data, int dataSize)
        {
            // Wraps the recorded info in UnknownDevice metadata that carries its name and the
            // given position, and returns what CopyTo produces.
            return deviceInfo.CopyTo(new UnknownDeviceRecordingMetadata(new UnknownDeviceMetadata(0, id)
            {
                Name = deviceInfo.Name,
                Position = devicePosition,
            }));
        }
    }

}
