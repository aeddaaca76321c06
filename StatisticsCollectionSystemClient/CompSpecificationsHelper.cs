/*
 * Reads hardware and operating system facts through WMI and gathers them into a
 * ComputerSpecifications object. GetComputerSpecifications calls the four public readers, and each
 * one opens and disposes its own query or instance collection. Properties are looked up through
 * the private TryGetPropertyData extension and converted with TryChangeType, so a missing property
 * or a failed conversion becomes null rather than an exception. Byte counts become whole gigabytes
 * by dividing by 1024 three times and rounding half away from zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace StatisticsCollectionSystemClient
{
    static class CompSpecificationsHelper
    {
        private const string ManagementClassPathForCPU = "Win32_Processor";
        private const string CPU_NumberOfCoresPropertyName = "NumberOfCores";
        private const string CPU_NumberOfThreadsPropertyName = "NumberOfLogicalProcessors";
        private const string CPU_ClockPropertyName = "MaxClockSpeed";

        private const string ManagementClassPathForOS = "Win32_OperatingSystem";
        private const string OS_Name = "Caption";
        private const string OS_Architecture = "OSArchitecture";

        private const string ManagementClassPathForRAM = "Win32_ComputerSystem";
        private const string RAM_TotalPhysicalMemory = "TotalPhysicalMemory";

        private const string ManagementClassPathForLogicalDisk = "Win32_LogicalDisk";
        private const string SystemDisk_DeviceIdPropertyName = "DeviceID";
        private const string SystemDisk_SizePropertyName = "Size";
        private const string SystemDisk_FreeSpacePropertyName = "FreeSpace";

        /// <summary>
        /// Runs the readers in the order listed, one WMI round trip each; the machine name comes
        /// from Environment, not WMI.
        /// </summary>
        public static ComputerSpecifications GetComputerSpecifications() => new ComputerSpecifications
        {
            SpecificationsOfCPU = GetSpecificationsOfCPU(),
            SpecificationsOfSystemDisk = GetSpecificationsOfSystemDisk(),
            AmountOfRamInGB = GetSpecificationsOfRAM(),
            OperatingSystemName = GetSpecificationsOfOS(),
            ComputerName = Environment.MachineName,
        };

        /// <summary>
        /// Получает спецификации системного диска.
        /// </summary>
        public static SpecificationsOfSystemDisk GetSpecificationsOfSystemDisk()
        {
            var specificationsOfSystemDisk = new SpecificationsOfSystemDisk();
            // Derives the drive from the Windows folder: C:\Windows has root C:\, and stripping
            // backslashes gives C:, the form Win32_LogicalDisk uses for DeviceID.
            var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var systemDiskName = Path.GetPathRoot(windowsFolder)?.Replace("\\", "");

            // The drive name is placed inside double quotes in the WQL text, and only Size and
            // FreeSpace are requested.
            using (var managementSearcher = new ManagementObjectSearcher("select Size, FreeSpace from Win32_LogicalDisk where DeviceID = \"" + systemDiskName + "\""))
                using (var managements = managementSearcher.Get())
                {
                    // Only the first matching disk is used; with no match, the object is returned
                    // with its fields left at their defaults.
                    var logicalDisk = managements.Cast<ManagementBaseObject>().FirstOrDefault();
                    if (logicalDisk == null)
                        return specificationsOfSystemDisk;

                    if (logicalDisk.Properties.TryGetPropertyData(SystemDisk_SizePropertyName, out var sizeProperty))
                    {
                        // Size is in bytes, e.g. 256060514304 / 1024³ ≈ 238.47, which rounds to
                        // 238; if the conversion fails, the field is set to null.
                        var size = TryChangeType<double>(sizeProperty.Value);
                        specificationsOfSystemDisk.TotalCapacityInGB = size.HasValue
                            ? (int?) Math.Round(size.Value / 1024 / 1024 / 1024, 0, MidpointRounding.AwayFromZero)
                            : null;
                    }

                    if (logicalDisk.Properties.TryGetPropertyData(SystemDisk_FreeSpacePropertyName, out var freeSpaceProperty))
                    {
                        // Converted and rounded the same way as Size, so free space is also
                        // reported in whole gigabytes.
                        var freeSpace = TryChangeType<double>(freeSpaceProperty.Value);
                        specificationsOfSystemDisk.FreeSpaceInGB = freeSpace.HasValue
                            ? (int?) Math.Round(freeSpace.Value / 1024 / 1024 / 1024, 0, MidpointRounding.AwayFromZero)
                            : null;
                    }

                    return specificationsOfSystemDisk;
                }
        }

        /// <summary>
        /// Получает спецификации CPU.
        /// </summary>
        public static SpecificationsOfCPU GetSpecificationsOfCPU()
        {
            // Uses every returned instance, one per processor, so cores and threads are summed
            // across processors and the clock speed is averaged.
            using (var managementSearcher = new ManagementObjectSearcher("select MaxClockSpeed, NumberOfCores, NumberOfLogicalProcessors from Win32_Processor"))
                using (var managements = managementSearcher.Get())
                {
                    // The same collection is enumerated three times, once for each aggregated
                    // property.
                    return new SpecificationsOfCPU
                    {
                        CountOfCores = GetAggregationProperty<int>(
                            managements: managements,
                            propertyName: CPU_NumberOfCoresPropertyName,
                            aggregateFunc: numberOfCoresList => numberOfCoresList.Sum()),

                        CountOfThreads = GetAggregationProperty<int>(
                            managements: managements,
                            propertyName: CPU_NumberOfThreadsPropertyName,
                            aggregateFunc: numberOfThreadsList => numberOfThreadsList.Sum()),

                        ClockInGHz = GetAggregationProperty<double>(
                            managements: managements,
                            propertyName: CPU_ClockPropertyName,
                            aggregateFunc: clockList => clockList.Average()) 
                            is var clock && clock != null 
                                ? (Math.Round((double)clock / 1000, 1, MidpointRounding.AwayFromZero)).ToString().Replace(',', '.') 
                                : null,
                    };
                }
        }

        /// <summary>
        /// Получает количество оперативной памяти.
        /// </summary>
        public static int? GetSpecificationsOfRAM()
        {
            using (var managementSearcher = new ManagementObjectSearcher("select TotalPhysicalMemory from Win32_ComputerSystem"))
                using (var managements = managementSearcher.Get())
                {
                    // Only the first computer system instance is read; no instance or no property
                    // yields null.
                    var computerSystem = managements.Cast<ManagementBaseObject>().FirstOrDefault();
                    if (computerSystem == null)
                        return null;

                    if (!computerSystem.Properties.TryGetPropertyData(RAM_TotalPhysicalMemory, out var memoryProperty))
                        return null;

                    // The byte total becomes whole gigabytes, e.g. 17179869184 / 1024³ = 16.
                    var memory = TryChangeType<double>(memoryProperty.Value);
                    return memory.HasValue
                        ? (int?) Math.Round(memory.Value / 1024 / 1024 / 1024, 0, MidpointRounding.AwayFromZero)
                        : null;
                }
        }

        /// <summary>
        /// Получает имя и архитектуру ОС.
        /// </summary>
        public static string GetSpecificationsOfOS()
        {
            // Reads instances of the OS class directly instead of running a select query.
            using (var osClass = new ManagementClass(ManagementClassPathForOS))
            using (var osManagements = osClass.GetInstances())
            {
                var osManagement = osManagements.Cast<ManagementBaseObject>().FirstOrDefault();
                if (osManagement == null)
                    return null;
                    
                // Builds "caption. architecture" when both properties exist, either one alone when
                // only one does, and null when neither does.
                string os = null;
                if (osManagement.Properties.TryGetPropertyData(OS_Name, out var osNameProperty))
                    os = osNameProperty.Value.ToString();
                if (osManagement.Properties.TryGetPropertyData(OS_Architecture, out var osArchitectureProperty))
                    os = os == null
                        ? osArchitectureProperty.Value.ToString()
                        : $"{os}. {osArchitectureProperty.Value.ToString()}";
                return os;
            }
        }

        #region Private functions

        /// <summary>
        /// Получает специфическое совокупное (агрегированное) свойство, присутствующее в нескольких ManagementObject-ах, с помощью переданной функции.
        /// </summary>
        private static T? GetAggregationProperty<T>(ManagementObjectCollection managements, string propertyName, Func<IEnumerable<T?>, T?> aggregateFunc) where T : struct, IConvertible
        {
            // Values that are missing or fail to convert are dropped; the query is lazy and runs
            // again each time it is enumerated.
            var values = managements
                .Cast<ManagementBaseObject>()
                .Select(management =>
                {
                    return management.Properties.TryGetPropertyData(propertyName, out var property)
                        ? TryChangeType<T>(property.Value)
                        : (T?) null;
                })
                .Where(value => value.HasValue);

            // An empty set returns null instead of reaching aggregateFunc, so Sum can't turn "no
            // data" into 0. Count and the aggregate each enumerate the collection.
            return values.Count() == 0
                ? (T?) null
                : aggregateFunc(values);
        }

        /// <summary>
        /// Попытка привести значение к указанному типу.
        /// </summary>
        private static ResT? TryChangeType<ResT>(object value) where ResT : struct, IConvertible
        {
            // Convert.ChangeType handles WMI numeric types such as UInt64 to double; a null value,
            // an unparsable string or an overflow throws, and the catch turns any of these into
            // null.
            try
            {
                return (ResT?) Convert.ChangeType(value, typeof(ResT));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Проверка успешности получения свойства и само получение свойства (если всё получилось) класса ManagementObject.
        /// </summary>
        private static bool TryGetPropertyData(this PropertyDataCollection collection, string propertyName, out PropertyData propertyData)
        {
            // The collection indexer throws when the name is not in the collection, and the catch
            // reports any exception as false with a null out value.
            try
            {
                propertyData = collection[propertyName];
                return true;
            }
            catch
            {
                propertyData = null;
                return false;
            }
        }

        #endregion
    }
}
