/*
 * Predicates used by the recipe and achievement filters to decide whether food, craft and
 * completion state pass a chosen filter.
 */
using System; using System.Collections.Generic; using System.Reflection; using System.Reflection.Emit; using System.Runtime.CompilerServices; using HarmonyLib; using SeneaLUI.Components;
namespace SoltaTor {
 /// <summary>
 /// A null item, stats or name, or untracked food, yields false. Otherwise food counts as missing
 /// when it has no eaten entry or a count of zero or less.
 /// </summary>
 public static class ProgressFilters { public static bool MissingFood(ItemDrop.ItemData item,PlayerProfile.PlayerStats stats){ var shared=item?.m_shared; var eaten=stats?.m_foodEatenStats; float count; return shared!=null&&eaten!=null&&!string.IsNullOrEmpty(shared.m_name)&&FoodEligibility.Tracks(item)&&(!eaten.TryGetValue(shared.m_name,out count)||count<=0f); }
  public static bool Allows(ItemHistory state,RecipeHistoryFilter filter){ switch(filter){ case RecipeHistoryFilter.Uncrafted:return state.Craft==History.Missing; case RecipeHistoryFilter.Uneaten:return state.Food==History.Missing; default:return true; } }
  /// <summary>
  /// Any filter other than All or Complete passes only incomplete entries.
  /// </summary>
  public static bool Allows(bool complete,CompletionFilter filter){ return filter==CompletionFilter.All||complete==(filter==CompletionFilter.Complete); }
 /// <summary>
 /// Unrecorded goals never count as met, and Exactly compares the floats directly.
 /// </summary>
 public static bool GoalMet(bool recorded,float current,float target,RequirementOperator comparison){ if(!recorded)return false; switch(comparison){ case RequirementOperator.AtLeast:return current>=target; case RequirementOperator.AtMost:return current<=target; case RequirementOperator.Exactly:return current==target; case RequirementOperator.NotExactly:return current!=target; } return false; } }
}
