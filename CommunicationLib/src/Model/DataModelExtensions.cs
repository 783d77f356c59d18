using CommunicationLib.Parent;

namespace CommunicationLib.Model
{
    public static class DataModelExtensions
    {
        /// <summary>
        /// A shorthand that reads any core model as an OrderDataModel.
        /// </summary>
        public static IdataModel<OrderDataModel> ConvertToIdataModel(this IdataModelCore modelCore)
        {
            return dataModel<OrderDataModel>.ConvertToIdataModel(modelCore);
        }
    }
}
