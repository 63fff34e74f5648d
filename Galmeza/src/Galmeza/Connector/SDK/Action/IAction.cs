using System;
using PELNERIX.Hosting.Action;

namespace Galmeza.Connector.SDK.Action
{
    /// <summary>
    /// Interface for an Hosting 2.0 Action Handler
    /// </summary>
    /// <typeparam name="TInput">The input type of the Action</typeparam>
    /// <typeparam name="TOutput">The output type of the Action</typeparam>
    public interface IAction<TInput, TOutput, TFailure> 
    {
        /// <summary>
        /// The Hosting 2.0 Action Input class
        /// </summary>
        public TInput ActionInput { get; set; }

        /// <summary>
        /// The Hosting 2.0 Action Output class
        /// </summary>
        public TOutput ActionOutput { get; set; }
        
        /// <summary>
        /// A class for a basic text-based response back to the user
        /// This class will be used if RTAP is requested but the run type is Validation only
        /// </summary>
        public TFailure ActionFailure { get; set; }

        /// <summary>
        /// CreateRtap is obsolete; mark the action definition class with
        /// EnableRealTimeActionProcessing instead. The attribute sits above the doc comment, so the
        /// comment may not attach to the property.
        /// </summary>
        [Obsolete("This property is deprecated and will be removed in a future version. Use the EnableRealTimeActionProcessing attribute on the action definition class instead.")]
        /// <summary>
        /// A boolean to determine whether to queue the responses back to the user
        /// Default is true
        /// This will be used when processing validation requests coming from the application layer
        /// </summary>
        public bool CreateRtap { get; }
    }
}
