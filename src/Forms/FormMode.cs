namespace SurvivorFramework.Forms
{
    // How a new form treats a form already active.
    public enum FormMode { Exclusive, Stacking }
}
