/*
 * Defines the active ingredient contracts. Reads cover ingredient summaries, medicine names, and
 * the evidence and medicine mappings of one ingredient. Writes create an ingredient with its first
 * evidence, add or deactivate evidence, toggle an ingredient and save a mapping. The repository
 * takes an OperationActor on every member, reads included, while the service's reads take none.
 */
using System;
using System.Collections.Generic;

namespace PharmacyManagement.Application
{
    public interface IActiveIngredientRepository
    {
        IReadOnlyList<ActiveIngredientSummary> GetIngredients(OperationActor actor);
        IReadOnlyList<string> GetMedicineNames(OperationActor actor);
        IReadOnlyList<ActiveIngredientEvidenceRecord> GetEvidence(Guid ingredientId, OperationActor actor);
        IReadOnlyList<ActiveIngredientMappingRecord> GetMappings(Guid ingredientId, OperationActor actor);
        Guid CreateWithEvidence(ActiveIngredientDefinition definition, ActiveIngredientEvidenceInput evidence, OperationActor actor);
        Guid AddEvidence(Guid ingredientId, ActiveIngredientEvidenceInput evidence, OperationActor actor);
        void DeactivateEvidence(Guid evidenceId, OperationActor actor);
        void ToggleIngredient(Guid ingredientId, OperationActor actor);
        void SaveMapping(ActiveIngredientMappingInput mapping, OperationActor actor);
    }
    public interface IActiveIngredientService
    {
        IReadOnlyList<ActiveIngredientSummary> GetIngredients();
        IReadOnlyList<string> GetMedicineNames();
        IReadOnlyList<ActiveIngredientEvidenceRecord> GetEvidence(Guid ingredientId);
        IReadOnlyList<ActiveIngredientMappingRecord> GetMappings(Guid ingredientId);
        /// <summary>
        /// Takes the names as loose strings, where the repository's CreateWithEvidence receives a
        /// single definition object.
        /// </summary>
        Guid CreateIngredientWithEvidence(string arabicName, string latinName, ActiveIngredientEvidenceInput evidence, OperationActor actor);
        Guid AddEvidence(Guid ingredientId, ActiveIngredientEvidenceInput evidence, OperationActor actor);
        void DeactivateEvidence(Guid evidenceId, OperationActor actor);
        void ToggleIngredient(Guid ingredientId, OperationActor actor);
        /// <summary>
        /// Mapping fields arrive here as separate values but reach the repository's SaveMapping as
        /// one mapping input object.
        /// </summary>
        void SaveMapping(Guid ingredientId, string medicineName, string strengthText, string unitText, bool isPrimary, OperationActor actor);
    }
}
