/*
 * Adds no members to FrequencyDefinition; the service uses it as its model type.
 */
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.FrequencyDefinitions.Model;

public class FrequencyDefinitionModel : FrequencyDefinition
{
}
