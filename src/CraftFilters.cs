/*
 * Adds history filter chips to a crafting window through reflection on its private members.
 * Prepare must run first; it resolves each field and method by name and type and throws if the
 * shape differs. Layout inserts the chip bar and pushes the body down. The transpiler reroutes the
 * window's one row visibility store into SetVisible, and Tick refilters when history changes. Any
 * exception disables the feature everywhere until Reset.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Reflection.Emit; using System.Runtime.CompilerServices; using HarmonyLib; using SeneaLUI.Components; using UnityEngine;
namespace SoltaTor {
 public enum RecipeHistoryFilter { All, Uncrafted, Uneaten }
 public static class CraftFilters {
  static FieldInfo panel,width,bodyTop,rows,rowRecipe,rowItem,rowVisible,shown; static readonly List<FieldInfo> shifted=new List<FieldInfo>(); static MethodInfo layout,resize,filter;
  /// <summary>
  /// Rows must be a List&lt;T&gt;; its element type supplies the Recipe, Item and Visible fields.
  /// The five shifted fields may be RectTransforms or components whose transform is one.
  /// </summary>
  public static void Prepare(Type type){ panel=RuntimeStructure.Field(type,"_panel",typeof(RectTransform)); width=RuntimeStructure.Field(type,"_w",typeof(float)); bodyTop=RuntimeStructure.Field(type,"_bodyTop",typeof(float)); rows=Required(type,"_rows"); shown=RuntimeStructure.Field(type,"_shown",typeof(bool)); if(!rows.FieldType.IsGenericType||rows.FieldType.GetGenericTypeDefinition()!=typeof(List<>))throw new NotSupportedException("Craft filter rows must be a typed List."); Type row=rows.FieldType.GetGenericArguments()[0]; rowRecipe=RuntimeStructure.Field(row,"Recipe",typeof(Recipe)); rowItem=RuntimeStructure.Field(row,"Item",typeof(ItemDrop.ItemData)); rowVisible=RuntimeStructure.Field(row,"Visible",typeof(bool)); shifted.Clear(); foreach(string name in new[]{"_listView","_listBar","_divider","_detailView","_detailBar"}){ var field=Required(type,name); if(!typeof(RectTransform).IsAssignableFrom(field.FieldType)&&!typeof(Component).IsAssignableFrom(field.FieldType))throw new NotSupportedException("Craft filter layout field changed: "+name); shifted.Add(field);} layout=RuntimeStructure.Method(type,"LayoutFrame",false,typeof(void)); resize=RuntimeStructure.Method(type,"Resize",false,typeof(void)); filter=RuntimeStructure.Method(type,"Filter",false,typeof(void)); }
  static FieldInfo Required(Type type,string name){ var field=AccessTools.Field(type,name); if(field==null||field.IsStatic)throw new MissingFieldException(type.FullName,name); return field; }
  class View { public WeakReference Owner; public ChipBar Bar; public RecipeHistoryFilter Mode; public int Signature; public float Next; public bool Active,Korean; }
  /// <summary>
  /// The weak table maps a window to its view without keeping the window alive. The live list holds
  /// every view so Fail and Reset can reach their bars.
  /// </summary>
  static ConditionalWeakTable<object,View> views=new ConditionalWeakTable<object,View>(); static readonly List<View> live=new List<View>(); public static Func<bool> Enabled=()=>true; static bool failed;
  /// <summary>
  /// A chip click stores the new mode and its signature before refiltering, so the next Tick sees
  /// no change.
  /// </summary>
  static View Get(object owner){ return views.GetValue(owner,key=>{ View view=new View(); view.Owner=new WeakReference(key); view.Bar=new ChipBar((RectTransform)panel.GetValue(key),"achievement-history-filter",new string[3],mode=>{ object window=view.Owner.Target; if(window==null)return; try{ view.Mode=(RecipeHistoryFilter)mode; view.Bar.SetOn(mode); view.Signature=Signature(window,view.Mode); filter.Invoke(window,null); }catch(Exception e){Fail(e);} }); live.Add(view); return view; }); }
  /// <summary>
  /// Width minus 44 leaves a 22 unit margin on each side, matching the bar's x offset. With bodyTop
  /// 60 and a bar 28 high, the bar sits at y -60, bodyTop becomes 98, and the five panels move down
  /// 38.
  /// </summary>
  public static void Layout(object __instance){ if(failed)return; try{ View view=Get(__instance); view.Active=Enabled(); view.Korean=Progress.Korean; view.Bar.Root.gameObject.SetActive(view.Active); if(!view.Active)return; view.Bar.MaxWidth=(float)width.GetValue(__instance)-44f; view.Bar.SetLabels(view.Korean?new[]{"기록 전체","미제작","미섭취"}:new[]{"All history","Not crafted","Not eaten"}); view.Bar.SetOn((int)view.Mode); float top=(float)bodyTop.GetValue(__instance); view.Bar.Root.anchoredPosition=new Vector2(22f,-top); float shift=view.Bar.Height+10f; bodyTop.SetValue(__instance,top+shift); foreach(FieldInfo field in shifted){ object value=field.GetValue(__instance); RectTransform rect=value as RectTransform ?? (value as Component)?.transform as RectTransform; if(rect)rect.anchoredPosition-=new Vector2(0f,shift); } resize.Invoke(__instance,null); }catch(Exception e){Fail(e);} }
  /// <summary>
  /// The stfld normally pops row and bool. It is changed in place into ldarg_0, which pushes the
  /// window, followed by a call to SetVisible(row, bool, window). Changing the instruction in place
  /// keeps any labels on it. Exactly one such store must exist.
  /// </summary>
  public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions){ List<CodeInstruction> code=new List<CodeInstruction>(instructions); int stores=0; for(int i=0;i<code.Count;i++) if(code[i].opcode==OpCodes.Stfld&&Equals(code[i].operand,rowVisible)){ code[i].opcode=OpCodes.Ldarg_0; code[i].operand=null; code.Insert(++i,new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(CraftFilters),"SetVisible"))); stores++; } if(stores!=1)throw new NotSupportedException("Expected one native recipe visibility assignment."); return code; }
  static ItemDrop.ItemData Output(object row){ ItemDrop.ItemData item=(ItemDrop.ItemData)rowItem.GetValue(row); if(item!=null)return item; Recipe recipe=(Recipe)rowRecipe.GetValue(row); return recipe?recipe.m_item?.m_itemData:null; }
  /// <summary>
  /// The filter can only hide rows the window already shows. With mode All, no stats or an error,
  /// the native value is written unchanged.
  /// </summary>
  public static void SetVisible(object row,bool nativeVisible,object owner){ bool value=nativeVisible; try{ View view; if(!failed&&nativeVisible&&Enabled()&&views.TryGetValue(owner,out view)&&view.Mode!=RecipeHistoryFilter.All&&Progress.CurrentStats()!=null)value=ProgressFilters.Allows(Progress.Item(Output(row),true),view.Mode); }catch(Exception e){Fail(e);} rowVisible.SetValue(row,value); }
  /// <summary>
  /// Folds each row's pass or fail into a hash. A passing first row gives 17*31+1 = 528, then a
  /// failing second row gives 528*31+0 = 16368.
  /// </summary>
  static int Signature(object owner,RecipeHistoryFilter mode){ int value=17; foreach(object row in (System.Collections.IEnumerable)rows.GetValue(owner))value=value*31+(ProgressFilters.Allows(Progress.Item(Output(row),true),mode)?1:0); return value; }
  /// <summary>
  /// Only shown windows are checked. A changed enabled flag or language triggers a new layout, and
  /// the signature check runs at most every 0.35 unscaled seconds.
  /// </summary>
  public static void Tick(object __instance){ View view; if(failed||!views.TryGetValue(__instance,out view))return; try{ if(!(bool)shown.GetValue(__instance))return; if(view.Active!=Enabled()||view.Korean!=Progress.Korean){layout.Invoke(__instance,null);filter.Invoke(__instance,null);} if(!view.Active||view.Mode==RecipeHistoryFilter.All||Time.unscaledTime<view.Next)return; view.Next=Time.unscaledTime+.35f; int value=Signature(__instance,view.Mode); if(value!=view.Signature){view.Signature=value;filter.Invoke(__instance,null);} }catch(Exception e){Fail(e);}}
  /// <summary>
  /// Reflection wraps errors, so the inner message is logged, and only the first time.
  /// </summary>
  static void Fail(Exception error){ if(!failed)Progress.Warning("Recipe history filters disabled: "+(error.InnerException??error).Message); failed=true; foreach(View view in live)if(view.Bar?.Root)view.Bar.Root.gameObject.SetActive(false); }
  /// <summary>
  /// Each live window is laid out and filtered again before its bar is destroyed. A fresh table and
  /// a cleared failure flag let later windows start over.
  /// </summary>
  public static void Reset(){ foreach(View view in live){ object window=view.Owner.Target; if(window!=null&&view.Bar?.Root){ try{ layout?.Invoke(window,null); filter?.Invoke(window,null); }catch{} } if(view.Bar?.Root)UnityEngine.Object.Destroy(view.Bar.Root.gameObject); } live.Clear(); views=new ConditionalWeakTable<object,View>(); failed=false; }
 }
}
