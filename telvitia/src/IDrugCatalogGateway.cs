/*
 * Looks up a drug catalog entry by GTIN, returning a DrugCatalogResult.
 */
namespace telvitia
{
    interface IDrugCatalogGateway
    {
        DrugCatalogResult FindByGtin(string gtin);
    }
}
