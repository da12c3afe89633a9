using Apache.Arrow;
using Pritador.Fusion.Pipeline.Database.Commands;
using Pritador.StoreForward;
using Orleans;

namespace Pritador.Fusion.Pipeline.Database.Infrastructure
{
    /// <summary>
    /// Een structuur dat de uitgevoerde executionlog, parameters en dataset van een gestoorde procedure bevat.
    /// </summary>
    [GenerateSerializer, Alias("Pritador.Fusion.Pipeline.Database.Infrastructure.StoredProcedureResult")]
    public class StoredProcedureResult
    {
        /// <summary>
        /// De uitgevoerde (store forward) actie die de procedure logt
        /// </summary>
        [Id(0)]
        public StoreForwardAction Action { get; set; }

        /// <summary>
        /// De geretourneerde dataset (null indien geen dataset geretoureerd)
        /// </summary>
        [Id(1)]
        public RecordBatch? Dataset { get; set; }

        /// <summary>
        /// De uitgevoerde parameters
        /// </summary>
        [Id(2)]
        public RecordBatch? Parameters { get; set; }
    }
}
