/*
 * Reads the mission block from launcher JSON into a clamped summary, returning null when no usable
 * missions array exists.
 */
using System.Text.Json;
namespace TheIsleOverlay.App;
internal sealed record LauncherPrimeMission(string Id,string TitleVi,string TitleEn,int Current,int Target,bool Completed);
/// <summary>
/// Parse keeps at most 10 object entries. Target is clamped to 1–10 (default 1) and current to
/// 0–target, and a completed mission has current set to target. Each title falls back to the other
/// language, then to empty. Required defaults to 5 and is clamped to 1–10.
/// </summary>
internal sealed record LauncherPrime(int Completed,int Total,int Required,bool Eligible,bool IsPrime,bool LockedAt75,bool Collapsed,IReadOnlyList<LauncherPrimeMission> Missions)
{internal static LauncherPrime? Parse(JsonElement element){if(element.ValueKind!=JsonValueKind.Object||!element.TryGetProperty("missions",out JsonElement missions)||missions.ValueKind!=JsonValueKind.Array)return null;List<LauncherPrimeMission> values=[];foreach(JsonElement item in missions.EnumerateArray())if(item.ValueKind==JsonValueKind.Object&&values.Count<10){int target=Math.Clamp(Int(item,"target")??1,1,10);bool done=Bool(item,"completed");values.Add(new(Text(item,"id")?? "",Text(item,"titleVi")??Text(item,"titleEn")??"",Text(item,"titleEn")??Text(item,"titleVi")??"",done?target:Math.Clamp(Int(item,"current")??0,0,target),target,done));}if(values.Count==0)return null;int completed=0;foreach(LauncherPrimeMission mission in values)if(mission.Completed)completed++;int required=Math.Clamp(Int(element,"required")??5,1,10);return new(completed,values.Count,required,Bool(element,"eligible"),Bool(element,"isPrime"),Bool(element,"lockedAt75"),Bool(element,"collapsed"),values.AsReadOnly());}
 /// <summary>
 /// For example, three completed missions with Required 3 make this true even when Collapsed and
 /// LockedAt75 are false.
 /// </summary>
 internal bool Folded=>Collapsed||Completed>=Required||LockedAt75;
 static string? Text(JsonElement element,string name)=>element.TryGetProperty(name,out JsonElement value)&&value.ValueKind==JsonValueKind.String?value.GetString():null;
 /// <summary>
 /// Non-numeric or non-finite values give null, and fractions round down, so 2.9 becomes 2 and -0.5
 /// becomes -1.
 /// </summary>
 static int? Int(JsonElement element,string name){if(!element.TryGetProperty(name,out JsonElement value)||value.ValueKind!=JsonValueKind.Number||!value.TryGetDouble(out double number)||!double.IsFinite(number))return null;return (int)Math.Floor(number);}
 /// <summary>
 /// Only a JSON true counts; missing, false or non-boolean values all read as false.
 /// </summary>
 static bool Bool(JsonElement element,string name)=>element.TryGetProperty(name,out JsonElement value)&&value.ValueKind==JsonValueKind.True;
}
