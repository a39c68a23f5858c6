/*
 * Draws a small themed badge above and to the left of a creature name label, as a child of that
 * label. Show caches the badge text, the label's text, font and size, and a shared theme revision.
 * It restyles and repositions the badge only when one of these differs. The static revision is
 * bumped by Configure, theme change events and Shutdown, which invalidates every badge's cache at
 * once.
 */
using TMPro; using UnityEngine; using UnityEngine.UI;
namespace SoltaTor {
public sealed class MonsterBadge : IMonsterBadge, System.IDisposable {
 static int themeRevision; static bool subscribed;
 public static void Configure(){ themeRevision++; if(!subscribed){ SeneaL.API.Themes.Changed += ThemeChanged; subscribed=true; } }
 static void ThemeChanged(){ themeRevision++; }
 public static void Shutdown(){ if(subscribed){ SeneaL.API.Themes.Changed -= ThemeChanged; subscribed=false; } themeRevision++; }
 readonly TMP_Text source; readonly GameObject root; readonly RectTransform rect; readonly TextMeshProUGUI text; readonly Image background;
 /// <summary>
 /// Starting sourceSize and appliedTheme at -1 forces the first Show to apply styling.
 /// </summary>
 string sourceText,badgeText; TMP_FontAsset sourceFont; float sourceSize=-1f; int appliedTheme=-1;
 [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
 public static IMonsterBadge Create(TMP_Text name){ return new MonsterBadge(name); }
 /// <summary>
 /// Center anchors with a zero pivot make anchoredPosition an offset from the label's center to the
 /// badge's lower-left corner. If setup throws, the half-built object is destroyed before the
 /// exception is rethrown.
 /// </summary>
 MonsterBadge(TMP_Text name){ source=name; root=new GameObject("sah.unkilled-badge",typeof(RectTransform),typeof(CanvasRenderer),typeof(Image)); try{ root.layer=source.gameObject.layer; rect=root.GetComponent<RectTransform>(); rect.SetParent(source.rectTransform,false); rect.anchorMin=rect.anchorMax=new Vector2(.5f,.5f); rect.pivot=Vector2.zero; background=root.GetComponent<Image>(); background.raycastTarget=false; var label=new GameObject("label",typeof(RectTransform),typeof(CanvasRenderer),typeof(TextMeshProUGUI)); label.layer=root.layer; var labelRect=label.GetComponent<RectTransform>(); labelRect.SetParent(rect,false); labelRect.anchorMin=Vector2.zero; labelRect.anchorMax=Vector2.one; labelRect.offsetMin=new Vector2(5,2); labelRect.offsetMax=new Vector2(-5,-2); text=label.GetComponent<TextMeshProUGUI>(); text.raycastTarget=false; text.richText=false; text.enableAutoSizing=false; text.textWrappingMode=TextWrappingModes.NoWrap; text.overflowMode=TextOverflowModes.Overflow; text.fontStyle=FontStyles.Bold; text.alignment=TextAlignmentOptions.Center; root.SetActive(false); }catch{ Object.Destroy(root); throw; } }
 /// <summary>
 /// Uses Unity's destroyed-object checks, so it turns false once the label or the badge is
 /// destroyed.
 /// </summary>
 public bool Alive { get { return source && root && text; } }
 public void Show(string value){ if(!Alive) return; if(badgeText!=value || sourceText!=source.text || sourceFont!=source.font || sourceSize!=source.fontSize || appliedTheme!=themeRevision){ badgeText=value; sourceText=source.text; sourceFont=source.font; sourceSize=source.fontSize; appliedTheme=themeRevision; text.font=source.font; AddonTheme.Font(text); text.fontSize=MonsterBadgeLayout.FontSize(source.fontSize); text.color=AddonTheme.Warning; text.text=value;
   // The multiplier scales the sliced sprite to the canvas: a reference of 100 against a theme of
   // 200 pixels per unit gives 0.5. Without a canvas or a theme value it stays 1.
   Sprite sprite=SeneaL.API.Api.Has("theme")?SeneaL.API.Themes.Sprite(SeneaL.API.ThemePart.ItemHover):null; background.sprite=sprite; background.type=sprite? Image.Type.Sliced:Image.Type.Simple; background.color=sprite?Color.white:new Color(.06f,.07f,.08f,.96f); var canvas=source.GetComponentInParent<Canvas>(); float pixels=SeneaL.API.Api.Has("theme")?SeneaL.API.Themes.PixelsPerUnit:0f; background.pixelsPerUnitMultiplier=canvas&&pixels>0?canvas.referencePixelsPerUnit/pixels:1f;
   // The padding matches the label insets, so a 30 by 16 preferred size becomes a 40 by 20 badge.
   Vector2 size=text.GetPreferredValues(value), parent=source.GetPreferredValues(source.text); float w=size.x+10,h=size.y+4; rect.sizeDelta=new Vector2(w,h); var position=MonsterBadgeLayout.AboveLeft(parent.x,parent.y,w); rect.anchoredPosition=new Vector2(position.X,position.Y); }
  if(!root.activeSelf) root.SetActive(true); }
 public void Hide(){ if(root&&root.activeSelf) root.SetActive(false); }
 public void Dispose(){ if(root){ root.SetActive(false); Object.Destroy(root); } }
}}
