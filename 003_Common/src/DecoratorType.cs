/*
 * Lists two decorator kinds, LINEAR_TIME and OSCILIATOR, for callers to select.
 */
namespace Common
{
    public enum DecoratorType
    {
        LINEAR_TIME,
        OSCILIATOR
    }
}
