/*
 * Registers this plugin's options with the SeneaL UI settings screen, all under one section name
 * and keyed by the plugin id. Each Register method is independent and first checks that the host
 * exposes the settings capability, returning without effect when it does not. Labels and
 * descriptions are passed as delegates that read Progress.Korean, so the Korean or English text is
 * picked whenever they are evaluated rather than fixed at registration. Remove drops every entry
 * under the same id.
 */
using System.Collections.Generic; using BepInEx.Configuration; using SeneaL.API;
namespace SoltaTor {
public static class ApiSettings {
 /// <summary>
 /// The same key is used for every Add and for RemoveAll, so Remove clears exactly the entries
 /// registered here.
 /// </summary>
 const string Id=Plugin.Guid;
 /// <summary>
 /// The capability check is repeated in each method so any subset can be called; without settings
 /// support, registration does nothing.
 /// </summary>
 public static void Register(ConfigEntry<bool> food,ConfigEntry<bool> craft,ConfigEntry<bool> monsters,ConfigEntry<HintLanguage> language){ if(!Api.Has("settings")) return;
  ModSettings.Add(Id,"Achievement Hints SeneaL UI",food,()=>Progress.Korean?"음식 섭취 기록":"Food history",()=>Progress.Korean?"음식 툴팁과 제작 상세에 섭취 여부 표시":"Eaten / not eaten in food tooltips and crafting details");
  ModSettings.Add(Id,"Achievement Hints SeneaL UI",craft,()=>Progress.Korean?"아이템 제작 기록":"Crafting history",()=>Progress.Korean?"아이템 툴팁과 제작 상세에 제작 여부 표시":"Crafted / not crafted in item tooltips and crafting details");
  ModSettings.Add(Id,"Achievement Hints SeneaL UI",monsters,()=>Progress.Korean?"몬스터 미처치 표시":"Unkilled creatures",()=>Progress.Korean?"첫 처치 기록이 없는 야생 생물 이름 왼쪽 위에 별도 배지 표시":"A separate badge above-left of creature names without a first kill recorded");
  // The option labels follow the Auto / Korean / English order given in the description, and they
  // are also rebuilt per language each time they are evaluated.
  ModSettings.Add(Id,"Achievement Hints SeneaL UI",language,()=>Progress.Korean?"표시 언어":"Language",()=>"Auto / Korean / English").Options=()=>Progress.Korean?new[]{"게임 언어","한국어","English"}:new[]{"Game language","Korean","English"}; }
 public static void RegisterExtras(ConfigEntry<bool> filters,ConfigEntry<bool> badges,ConfigEntry<bool> details){ if(!Api.Has("settings")) return;
  ModSettings.Add(Id,"Achievement Hints SeneaL UI",filters,()=>Progress.Korean?"제작 기록 필터":"Recipe history filters",()=>Progress.Korean?"제작창에 기록 전체 / 미제작 / 미섭취 필터 표시":"All history / not crafted / not eaten filters in crafting");
  ModSettings.Add(Id,"Achievement Hints SeneaL UI",badges,()=>Progress.Korean?"미섭취 음식 표식":"Uneaten food badges",()=>Progress.Korean?"슬롯 오른쪽 가운데 노란 ! 표시":"A yellow ! on the right side of uneaten food slots");
  ModSettings.Add(Id,"Achievement Hints SeneaL UI",details,()=>Progress.Korean?"업적 상세 도우미":"Achievement details",()=>Progress.Korean?"대상 이름, 검색, 완료 여부·지역·제작대 필터":"Named targets, search, completion, biome and crafting-station filters"); }
 public static void RegisterPrivacy(ConfigEntry<bool> spoilers){ if(!Api.Has("settings")) return;
  // The spoiler toggle has its own method, so it can be registered apart from the other groups.
  ModSettings.Add(Id,"Achievement Hints SeneaL UI",spoilers,()=>Progress.Korean?"미확인 항목 숨김":"Hide undiscovered targets",()=>Progress.Korean?"모르는 대상은 ???로 표시. 이름·아이콘·검색·분류를 함께 숨깁니다. 생물은 처치 기록, 아이템·건설은 해금/행동 기록 기준. 기본 켬.":"Show ??? for unknown targets and hide icons, search and categories. Creatures use kill history; items/builds use unlocks or action history. On by default."); }
 public static void RegisterPreview(ConfigEntry<bool> preview,ConfigEntry<PreviewQuality> quality){ if(!Api.Has("settings")) return;
  ModSettings.Add(Id,"Achievement Hints SeneaL UI",preview,()=>Progress.Korean?"생물 미리보기":"Creature previews",()=>Progress.Korean?"보이는 생물만 한 번 촬영해 저장합니다. 실패하면 기존 아이콘 사용. 끄면 원래 아이콘으로 복귀":"Capture visible creatures once and cache their portraits. Unavailable models retain original icons. Disable to restore original icons.");
  // Two option labels, standard 256px and low 128px, are supplied for the preview quality entry.
  ModSettings.Add(Id,"Achievement Hints SeneaL UI",quality,()=>Progress.Korean?"생물 미리보기 품질":"Creature preview quality",()=>Progress.Korean?"기본 256px / 저사양용 128px. 변경하면 열린 목록에도 반영됩니다.":"Standard 256px / Low 128px. Changes apply to the open list.").Options=()=>Progress.Korean?new[]{"기본 · 256px","저사양 · 128px"}:new[]{"Standard · 256px","Low · 128px"}; }
 public static void RegisterLocations(ConfigEntry<bool> tracking,ConfigEntry<bool> server){ if(!Api.Has("settings")) return;
  ModSettings.Add(Id,"Achievement Hints SeneaL UI",tracking,()=>Progress.Korean?"생물·트로피 위치 추적":"Creature / trophy tracking",()=>Progress.Korean?"업적 목록의 추적 버튼으로 목표 하나의 가까운 위치 최대 3곳 표시. 완료하면 자동 해제. 일반 지도 핀과 분리됩니다.":"Track one target from achievement details. Up to three nearby locations; clears on completion. Separate from normal map pins.");
  ModSettings.Add(Id,"Achievement Hints SeneaL UI",server,()=>Progress.Korean?"위치 정보 제공 [서버용]":"Provide location information [server only]",()=>Progress.Korean?"서버에서 켜면 요청자에게 생물 위치만 응답합니다. 전용 서버 UI를 변경하지 않습니다. 솔플에는 필요하지 않습니다. 기본 끔.":"When enabled on the server, reply to requesting clients with creature locations. No dedicated-server UI changes. Not required for single-player. Off by default."); }
 /// <summary>
 /// Removal is skipped when the settings capability is absent, matching the guards on registration.
 /// </summary>
 public static void Remove(){ if(Api.Has("settings")) ModSettings.RemoveAll(Id); } }
}
