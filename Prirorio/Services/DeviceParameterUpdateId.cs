/*
 * Pairs a parameter's Id with its SemanticId so change and command events can carry both.
 */
namespace Prirorio.Services
{
    public struct DeviceParameterUpdateId
    {
        public readonly int Id;
        public readonly int SemanticId;

        public DeviceParameterUpdateId(int id, int semanticId)
        {
            Id = id;
            SemanticId = semanticId;
        }
    }
}
