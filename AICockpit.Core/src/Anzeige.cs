/*
 * Display options: pace measured against a plan, and percentages shown as used or remaining.
 */
namespace AICockpit.Core;

public enum Planlage
{
    UeberPlan,
    ImPlan,
    UnterPlan
}

public enum ProzentAnzeige
{
    Verbraucht,
    Verbleibend
}
