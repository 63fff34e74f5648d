/*
 * Hosts cache writing for one connector on top of the SQLite-backed base service, wiring in a
 * service definition that registers data readers and supplies change detection. The constructor
 * hands itself to the definition's ConfigureService, which can call RegisterDataReader. Each
 * registration builds a lowercased endpoint from the module and URL part and forwards it to the
 * base registration. The base class then asks GetChangeDetector and GetKeyResolver for each data
 * object pointer, and both delegate to the provider the definition created.
 */
using System;
using PELNERIX.Hosting;
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.Client.AppNetwork;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using Dapper;
using System.Text.Json;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.Abstraction.Change;
using Galmeza.Connector.SDK.ChangeDetection;
using Galmeza.Connector.SDK.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Json.More;
using Galmeza.Connector.SDK.Hosting.Configuration;
using Galmeza.Connector.SDK.FileConnectivity;
using Microsoft.ApplicationInsights;


namespace Galmeza.Connector.SDK.CacheWriter {
    public class GenericCacheWriterService<TConfig> : CacheWriterServiceSqlite, ICacheWriterService where TConfig : ICacheWriterServiceConfig {

        private IDataObjectChangeDetectorProvider _changeDetectorProvider { get; set; }
        private IActionObjectTracker _objectTracker { get; set; }

        private readonly ConnectorDefinition _connectorDefinition;

        public GenericCacheWriterService(IHostContext hostContext, 
            ILogger<CacheWriterServiceSqlite> logger, 
            IAppNetworkClient appNetworkClient,
            IChangeDetectorFactory changeDetectorFactory,
            ICacheWriterServiceDefinition<TConfig> serviceDefinition,            
            TConfig config,
            IActionObjectTracker objectTracker,
            ConnectorDefinition connectorDefinition,
            IHostConnectionContext hostConnectionContext) : base(hostContext, logger, appNetworkClient, hostConnectionContext){

            // This is a static flag, so it stays set for the whole process once any instance is
            // built.
            FilePointerHandler.IsRunningOnCacheWriter = true;


            // Both fields are set before ConfigureService runs because any RegisterDataReader call
            // it makes reads them. _changeDetectorProvider is only set after ConfigureService
            // returns.
            _connectorDefinition = connectorDefinition;
            _objectTracker = objectTracker;
            serviceDefinition.ConfigureService(this, config);
            _changeDetectorProvider = serviceDefinition.ConfigureChangeDetectorProvider(changeDetectorFactory, connectorDefinition);                        
        }
                

        /// <summary>
        /// Fixed to false; the base class decides what this switch selects.
        /// </summary>
        protected override bool UseNewtonsoft {
            get {
                return false;
            }
        }

        /// <summary>
        /// The pointer is passed through unchanged, and the nullable result is returned as the
        /// provider gives it.
        /// </summary>
        protected override IObjectChangeDetector? GetChangeDetector(string dataObjectPointer, ILogger logger) {
            return _changeDetectorProvider.ProvideChangeDetector(dataObjectPointer, logger);            
        }

        protected override IKeyResolver GetKeyResolver(string dataObjectPointer) {
            return _changeDetectorProvider.ProvideKeyResolver(dataObjectPointer);            
        }
        [Obsolete]
        public void RegisterDataReader<TReader>(string moduleId, string dataObjectUrlPart, ICacheWriterObjectConfig config, DataReaderSettings dataReaderSettings, string[] modifiedSinceDateConfigPath = null)
            where TReader : IDataReaderBase{
            
            // Unlike the typed overload, this one does not register the path with the object
            // tracker.
            string endpoint = _connectorDefinition.BuildDataObjectEndpoint(moduleId, dataObjectUrlPart).ToLower();                                    

            RegisterDataReader<TReader>(endpoint, config, dataReaderSettings, modifiedSinceDateConfigPath ?? Array.Empty<string>());
        }

        public void RegisterDataReader<TReader, TDataObject>(string moduleId, string dataObjectUrlPart, 
            ICacheWriterObjectConfig config, DataReaderSettings dataReaderSettings, string[] modifiedSinceDateConfigPath = null)
            where TReader : IDataReaderBase {

            string endpoint = _connectorDefinition.BuildDataObjectEndpoint(moduleId, dataObjectUrlPart).ToLower();

            // Tracks by module id and raw URL part, not by the lowercased endpoint. A null
            // modifiedSinceDateConfigPath is passed on as an empty array.
            _objectTracker.RegisterPath<TReader, TDataObject>(moduleId, dataObjectUrlPart);         

            RegisterDataReader<TReader>(endpoint, config, dataReaderSettings, modifiedSinceDateConfigPath ?? Array.Empty<string>());
        }
    }
}
