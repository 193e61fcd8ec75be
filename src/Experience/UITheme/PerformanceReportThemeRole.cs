/*
 * Declares five theme roles as a plain enum. Accent is the default value.
 */
using TMPro;
using UnityEngine;
namespace TelviVia.Experience.UITheme;
internal enum PerformanceReportThemeRole
{
    Accent,
    Dim,
    Danger,
    DynamicGrade,
    DynamicPlayerState
}
