/*
 * Turns a COMPONENTS hive into serialisable key trees for upload. The constructor uses AutoMapper
 * to map four key sets: the CanonicalData Catalogs and Deployments subkeys, the DerivedData
 * Components subkeys, and the ComponentFamilies under the first VersionedIndex subkey. It then
 * reads the servicing stack version and, for a host hive only, the Windows version. Construction
 * fails when the servicing stack version comes back as UNKNOWN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using ComponentsScanner;
using Registry;
using Core.Utils;

namespace Core.Models
{
    public class SerializableComponents
    {
        public SerializableComponents(RegistryHive hive, bool hostHive)
        {
            if (hive == null)
            {
                throw new ArgumentNullException(nameof(hive));
            }
            
            var mapperConfiguration = new MapperConfiguration(cfg =>
            {
                // Keys map by matching property names, so KeyName, SubKeys and Values copy across.
                // SubKeys and Values are converted through these two maps, down to every nested
                // level.
                cfg.CreateMap<Registry.Abstractions.RegistryKey, SerialisableKey>();
                
                
                //Instruct Automapper how to convert the Registry.Abstractions.KeyValue type to our own data model
                cfg.CreateMap<Registry.Abstractions.KeyValue, SerialisableValue>().ConvertUsing(x => new SerialisableValue
                {
                    ValueName = x.ValueName,
                    ValueType = x.ValueType,
                    ValueData = x.ValueData,
                    ValueDataUtf8 = Utils.Utils.ConvertDataBytesToString(x.ValueName, x.ValueDataRaw, true, x.VkRecord.DataType)
                });
            });

            var mapper = mapperConfiguration.CreateMapper();
            
            //Catalogs
            Catalogs = mapper.Map<IEnumerable<Registry.Abstractions.RegistryKey>, IEnumerable<SerialisableKey>>(hive.GetKey("CanonicalData\\Catalogs").SubKeys);
            
            //Deployments
            Deployments = mapper.Map<IEnumerable<Registry.Abstractions.RegistryKey>, IEnumerable<SerialisableKey>>(hive.GetKey("CanonicalData\\Deployments").SubKeys);

            //Components
            Components = mapper.Map<IEnumerable<Registry.Abstractions.RegistryKey>, IEnumerable<SerialisableKey>>(hive.GetKey("DerivedData\\Components").SubKeys);
            
            //VersionedIndex - get first subkey (Usually only 1 subkey)
            var versionedIndexSubkey = hive.GetKey(@"DerivedData\VersionedIndex").SubKeys.First().KeyName;
            // The path is built from the first subkey's name, as in
            // DerivedData\VersionedIndex\name\ComponentFamilies. The First call above throws
            // InvalidOperationException when there is no subkey.
            VersionedIndex = mapper.Map<IEnumerable<Registry.Abstractions.RegistryKey>, IEnumerable<SerialisableKey>>(hive.GetKey(@"DerivedData\VersionedIndex\" + versionedIndexSubkey + "\\ComponentFamilies").SubKeys);

            //ServicingStack Version
            ServiceStackVersion = VersionUtils.GetLatestServicingStackVersion(hive);

            //Windows version (only possible when host hive)
            if (hostHive)
            {
                // This reads the running system, so it describes the hive only when the hive
                // belongs to this machine; for other hives WindowsVersion stays null.
                WindowsVersion = VersionUtils.GetHostSystemVersion();
            }

            if (ServiceStackVersion == "UNKNOWN")
            {
                // This check runs after all mapping, so an unknown version throws only once the
                // full hive has been mapped.
                throw new ArgumentException("Service stack version is unknown. Cannot upload hive");
            }
        }

        public string ServiceStackVersion { get; }
        public string WindowsVersion { get; }
        public IEnumerable<SerialisableKey> Catalogs { get; }
        public IEnumerable<SerialisableKey> Deployments { get; }
        public IEnumerable<SerialisableKey> Components { get; }
        public IEnumerable<SerialisableKey> VersionedIndex { get; }
    }
}
