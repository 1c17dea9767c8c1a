/*
 * One preflight check result, with label and symbol derived from its status.
 */
namespace ObmeLor.Models;

/// <summary>
/// Any status other than Pass or Warning shows as BLOCKED and ✕.
/// </summary>
public sealed record PreflightCheckResult(string Id,string Name,PreflightStatus Status,string Evidence,string Description,string RecommendedAction,bool RequiresUac,bool CanAutoRepair)
{ public string StatusLabel=>Status switch{PreflightStatus.Pass=>"PASS",PreflightStatus.Warning=>"WARNING",_=>"BLOCKED"}; public string Symbol=>Status switch{PreflightStatus.Pass=>"✓",PreflightStatus.Warning=>"⚠",_=>"✕"}; }
