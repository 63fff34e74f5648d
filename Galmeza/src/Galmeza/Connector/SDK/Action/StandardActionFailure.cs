using System.Text.Json.Serialization;
using Json.Schema.Generation;

namespace Galmeza.Connector.SDK.Action
{
    /// <summary>
    /// A standard action failure
    /// </summary>
    public class StandardActionFailure
    {
        /// <summary>
        /// Predefined failure code.  
        /// <list type="bullet">
        /// <item>
        /// <term>DATA_INTEGRITY_FAILURE</term> 
        /// <description>
        /// Used when an action is rejected due to the state of a data object 
        /// not being in the expected state for the action to be carried out
        /// </description>
        /// </item>
        /// <item>
        /// <term>INPUT_VALIDATION_FAILURE</term>
        /// <description>
        /// Used when an action is rejected because the input data does not 
        /// meet the expectations of the action
        /// </description>
        /// </item>
        /// <item>
        /// <term>LIFECYCLE_VALIDATION_FAILURE</term>
        /// <description>
        /// Used when an action is rejected because the action is not allowed 
        /// to be called due to the state of the data object
        /// </description>
        /// </item>
        /// <item>
        /// <term>UPSTREAM_SERVER_FAILURE</term>
        /// <description>
        /// Used when an upstream server encountered some issues with the action and 
        /// rejected it because it could not be completed as per the expectations or 
        /// an upstream connection issue was encountered
        /// </description>
        /// </item>
        /// <item>
        /// <term>UNKNOWN_ERROR</term>
        /// <description>
        /// An unknown error occured when trying to preform the action
        /// </description>
        /// </item>
        /// </list>
        /// </summary>
        [JsonPropertyName("code")]
        [JsonRequired]
        public string Code { get; set; }

        /// <summary>
        /// Optional error code that can be defined by the action when a more 
        /// specific error code is needed.  
        /// 
        /// The user_defined_code should be kept to a short string of no more than 
        /// 100 characters in length.
        /// 
        /// More detailed descript of the error should be included using the errors 
        /// element and the user_defined_code override if applicable.  An example of 
        /// this would be the DATA_INTEGRITY_FAILURE where the user_defined_code will 
        /// match the predefined Code and the user_defined_code to further describe the 
        /// integrity failure.
        /// 
        /// The user defined codes can then also be used to predefined basic dependency or 
        /// workflow engines in the consuming connectors so that they can "expect"
        /// common standard codes that identify issues where different actions are not allowed
        /// to be carried out because of one action having been carried out.  An example of this
        /// would be,
        /// 
        /// A connector would use the standard process invoice action to create an object 
        /// in its host, the value for this would be something like PROCESS_INVOICE_SUCCESSFUL
        /// 
        /// If while processing another invoice, (or some other action to cancel or override the 
        /// invoice) some error occurs, the error could be defined as PROCESS_PAYMENT_SUCCESSFUL 
        /// since that is the action being carried out that relies on the prerequisite of 
        /// the PROCESS_INVOICE_SUCCESSFUL code having been returned.
        /// 
        /// In this way, the dependent connectors can define workflow steps based 
        /// on the codes returned by Connectors and standardize where it is allowed
        /// or possible.
        /// </summary>
        [JsonPropertyName("user_defined_code")]
        [Nullable(true)]
        public string UserDefinedCode { get; set; }


        /// <summary>
        /// A list of errors that describes the issues encountered
        /// </summary>
        [JsonPropertyName("errors")]
        [JsonRequired]
        public Error[] Errors { get; set; } = [];
    }

    /// <summary>
    /// The info of an error
    /// </summary>
    public class Error
    {
        /// <summary>
        /// A human readable description of the issue
        /// </summary>
        [JsonPropertyName("text")]
        [JsonRequired]
        public string Text { get; set; }


        /// <summary>
        /// Any other information that may be beneficial to the 
        /// party receiving the error
        /// </summary>
        [JsonPropertyName("details")]
        [Nullable(true)]
        public object Details { get; set; }
        /// <summary>
        /// The path to the item that caused the error 
        /// (item should be defined with name = path and 
        /// value = json pointer)
        /// </summary>
        [JsonPropertyName("source")]
        [Nullable(true)]
        public string[] Source { get; set; } = [];

    }
}
