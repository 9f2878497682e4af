/*
 * Builds a parameter set for an entity from its definition and fills it with each definition's
 * default value.
 */
namespace Prirorio.Model 
{
	public class EntityConfiguration
	{
		public EntityDefinition Definition { get; }
		public DeviceParameters Parameters { get; }

		public EntityConfiguration(EntityDefinition definition)
		{
			Definition = definition;
			Parameters = new UnknownDeviceParameters(definition.ParametersDefinition);
			SetDefaults(definition.ParametersDefinition, Parameters);
		}

		/// <summary>
		/// Walks the definition tree depth-first. Nodes with an Id of zero or less get no value,
		/// but their children are still visited. A later node with a repeated Id overwrites the
		/// earlier value through the indexer.
		/// </summary>
		private void SetDefaults(DeviceParameterDefinition definition, DeviceParameters parameters)
		{
			if (definition.Id > 0)
				parameters[definition.Id] = definition.GetDefaultValue();
			foreach (var x in definition.Children)
			{
				SetDefaults(x, parameters);
			}
		}
	}
}
