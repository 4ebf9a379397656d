/*
 * Supplies an ImportWizardSession each time Create is called.
 */
namespace GARNODOR.App.ViewModels.Import;

public interface IImportWizardSessionFactory
{
    ImportWizardSession Create();
}
