/*
 * Severity and button-set choices for application dialogs: four severities, and OK or Yes/No
 * buttons.
 */
namespace GARNODOR.App.Views.Dialogs;

public enum DialogSeverity { Info, Warning, Error, Question }
public enum DialogButtons { Ok, YesNo }
