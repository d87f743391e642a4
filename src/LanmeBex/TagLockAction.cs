namespace LanmeBex
{
    /// <summary>
    /// Tag lock action class,concrete child classes are GeneralTagLockAction and LTTagLockAction
    /// </summary>
    public abstract class TagLockAction
    {
    }
}
