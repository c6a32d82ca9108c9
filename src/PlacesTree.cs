/*
 * Holds the open/closed and page-size state of a places sidebar tree and flattens it, each frame,
 * into a list of TreeRow rows. The toggle and show-more methods change sets keyed by group name or
 * category Key, and Rows reads those sets along with the On set that the caller supplies. There
 * are two independent records of state: the main tree uses "open" sets, where absent means
 * collapsed, and the found section uses "shut" sets, where absent means expanded. With a search
 * query Rows returns a flat, distance-ordered list; otherwise it emits the nearest section, the
 * per-group layers without found places, and then the found section.
 */
using System.Collections.Generic;

namespace CalviRio.PlanetCrafterTeleport;

// 地点树所持的状态 + 画树所需的查询与行。
// 纯 C#、构造时注入图层开关集合。侧边栏 UI 把其余设置（如是否隐藏已找到）作为参数传进来。
// 树自身保存「展开/收起」状态；tick 开关引用调用方持有的 On 集合。
internal sealed class PlacesTree
{
    /// <summary>
    /// This caps the Query call that fills the nearest section.
    /// </summary>
    public const int NearestMax = 10;
    public const int LayerFirst = 15;   // 每层首屏显示的行数
    public const int LayerMore = 25;    // 每次「显示更多」增加的行数
    public const int FindMax = 60;      // 搜索时每组（未找到 / 已找到）的上限

    /// <summary>
    /// These are category indexes, not keys. The constructor keeps the caller's set by reference,
    /// so ToggleOn changes are visible to the caller.
    /// </summary>
    public readonly HashSet<int> On;                              // 地图图层打点开关
    public bool ByName;                                          // 匹配范围：false=只匹配地点名，true=同时匹配分类名
    public bool FoundOpen;                                       // 「已点亮过」整体是否展开
    public bool NearestOpen = true;                              // 「最近点亮」区默认展开
    /// <summary>
    /// This is keyed by group name. A group absent from the set renders collapsed.
    /// </summary>
    public readonly HashSet<string> OpenGroups = new(System.StringComparer.Ordinal);
    /// <summary>
    /// This is keyed by the category Key rather than its index, like Cap and the found-section
    /// sets.
    /// </summary>
    public readonly HashSet<string> OpenLayers = new(System.StringComparer.Ordinal);
    /// <summary>
    /// These are per-layer row limits. A missing entry means LayerFirst, through CapOf.
    /// </summary>
    public readonly Dictionary<string, int> Cap = new(System.StringComparer.Ordinal);
    /// <summary>
    /// These record collapsed entries, so every found group and layer starts expanded.
    /// </summary>
    public readonly HashSet<string> FoundShutGroups = new(System.StringComparer.Ordinal);
    public readonly HashSet<string> FoundShutLayers = new(System.StringComparer.Ordinal);
    public readonly Dictionary<string, int> FoundCap = new(System.StringComparer.Ordinal);

    /// <summary>
    /// A null argument gets a private set, so later ticks are not shared with any caller.
    /// </summary>
    public PlacesTree(HashSet<int> on) => On = on ?? new HashSet<int>();

    public bool GroupOpen(string group) => OpenGroups.Contains(group);
    public bool LayerOpen(PoiWorld pw, int cat) => OpenLayers.Contains(pw.Cats[cat].Key);

    public void ToggleGroup(string group)
    {
        // Remove returns false when the group was absent, so one lookup decides between closing
        // and opening.
        if (!OpenGroups.Remove(group)) OpenGroups.Add(group);
    }

    public void ToggleLayer(PoiWorld pw, int cat)
    {
        var k = pw.Cats[cat].Key;
        if (!OpenLayers.Remove(k)) OpenLayers.Add(k);
        else Cap.Remove(k);  // 收起清空本层的「显示更多」，回到首屏上限
    }

    public void ToggleOn(PoiWorld pw, int cat)
    {
        // Unticking leaves the layer open and keeps its Cap entry.
        if (On.Remove(cat)) return;
        On.Add(cat);
        OpenLayers.Add(pw.Cats[cat].Key);   // 点亮分类的同时展开它，层内地点才看得见
    }

    public void ShowMore(PoiWorld pw, int cat)
    {
        var k = pw.Cats[cat].Key;
        // A layer with no entry goes from 15 to 40, then to 65 on the next call.
        Cap[k] = CapOf(k) + LayerMore;
    }

    int CapOf(string key) => Cap.TryGetValue(key, out var v) ? v : LayerFirst;

    public void ToggleDrawer() => FoundOpen = !FoundOpen;

    public void ToggleFoundGroup(string group)
    {
        if (!FoundShutGroups.Remove(group)) FoundShutGroups.Add(group);
    }

    // 「已点亮」层与主层的展开是两份独立的记录。FoundShutLayers 记的是「收起的层」，
    // 默认全部展开；层内「显示更多」上限独立放一份，免得上限涨了牵动主层的上限。
    public void ToggleFoundLayer(PoiWorld pw, int cat)
    {
        var k = pw.Cats[cat].Key;
        // HashSet.Add returns true only if the key was absent, which means the layer was expanded
        // and is now being shut.
        if (FoundShutLayers.Add(k)) FoundCap.Remove(k); // 收起则清空上限，回到首屏
        else FoundShutLayers.Remove(k);                 // 本就收起则重新展开
    }

    public void ShowMoreFound(PoiWorld pw, int cat)
    {
        var k = pw.Cats[cat].Key;
        FoundCap[k] = FoundCapOf(k) + LayerMore;
    }

    int FoundCapOf(string key) => FoundCap.TryGetValue(key, out var v) ? v : LayerFirst;

    /// <summary>
    /// Ids unknown to pw.ById, or whose category is not Findable, are dropped. A null visited set
    /// yields an empty set, and each call builds a new set.
    /// </summary>
    public static HashSet<string> FoundOf(PoiWorld pw, HashSet<string> visited)
    {
        var found = new HashSet<string>(System.StringComparer.Ordinal);
        if (visited == null) return found;
        foreach (var id in visited)
            if (pw.ById.TryGetValue(id, out var p) && pw.Cats[p.Cat].Findable) found.Add(id);
        return found;
    }

    /// <summary>
    /// This keeps the first-seen order of categories and skips categories with Count 0.
    /// List.Contains makes it linear per category.
    /// </summary>
    public static List<string> Groups(PoiWorld pw)
    {
        var groups = new List<string>();
        foreach (var c in pw.Cats)
            if (c.Count > 0 && !groups.Contains(c.Group)) groups.Add(c.Group);
        return groups;
    }

    // 按搜索（查询）、所持范围（On）、已找到集合与距离构建树的一帧。
    // 有查询时子树塌成一列按距离排序；搜索时只匹配地点名（byName=false），设置里
    // 打开「同时匹配分类名」才改为地点名和分类名都参与。
    // 查询命中分成「未找到」与「已找到」两组：未找到的先，各组在 FindMax 内按
    // 距离优先；找到的也列出（默认展开），免得搜了就找不见已经记下的地点。
    // 「已找到的侧边栏全收起」时只出「未找到」那组。
    public List<TreeRow> Rows(PoiWorld pw, string find, float x, float z, HashSet<string> visited, bool hideFound)
    {
        var rows = new List<TreeRow>();
        var found = FoundOf(pw, visited);
        // When hideFound is set, or nothing is found, every found-section row is left out, both in
        // search and in tree mode.
        bool showFoundSet = !hideFound && found.Count > 0;  // 侧边栏全收起 → 「已发现」区也收起

        // A null query counts as empty. A query of only whitespace trims to empty and falls
        // through to tree mode.
        string q = (find ?? "").Trim();
        if (q.Length > 0)
        {
            // The list is capped at FindMax, while unfoundN reports the full number of matches,
            // used for the truncation note below.
            var unfound = pw.Query(null, q, x, z, FindMax, found, out int unfoundN, ByName);   // 未找到组
            foreach (var p in unfound)
                rows.Add(new TreeRow { Kind = RowKind.Place, Depth = 0, Cat = p.Cat, Group = pw.Cats[p.Cat].Group, Poi = p });
            int gotN = 0;
            // Found is passed as the last argument here, not the sixth. gotN stays 0 when the
            // found group is hidden.
            var got = showFoundSet ? pw.Query(null, q, x, z, FindMax, null, out gotN, ByName, found)
                                   : new List<Poi>();                                   // 已找到组
            // For example, 143 unfound matches with 60 shown add a nearestOf note with 60 and 143,
            // placed before the found header.
            if (unfound.Count == 0 && got.Count == 0)
                rows.Add(new TreeRow { Kind = RowKind.Note, Text = L.T("tree.noMatch") });
            else if (unfoundN > unfound.Count)
                rows.Add(new TreeRow { Kind = RowKind.Note, Text = L.T("tree.nearestOf", unfound.Count, unfoundN) });
            if (got.Count > 0)
            {
                // In search mode the found header is always open, whatever FoundOpen holds.
                rows.Add(new TreeRow { Kind = RowKind.Found, Open = true, Count = gotN, InFound = true });
                foreach (var p in got)
                    rows.Add(new TreeRow { Kind = RowKind.Place, Depth = 1, Cat = p.Cat, Group = pw.Cats[p.Cat].Group, Poi = p, InFound = true });
                if (gotN > got.Count)
                    rows.Add(new TreeRow { Kind = RowKind.Note, Depth = 1, InFound = true, Text = L.T("tree.nearestOf", got.Count, gotN) });
            }
            // Returning here skips the nearest, layer and found-section rows entirely.
            return rows;
        }

        // ★ 最近点亮区（永远在顶）
        rows.Add(new TreeRow { Kind = RowKind.Nearest, Open = NearestOpen, Count = On.Count });
        if (NearestOpen)
        {
            if (On.Count == 0) rows.Add(new TreeRow { Kind = RowKind.Note, Depth = 1, Text = L.T("tree.tickLayer") });
            else
            {
                // This passes the On set and an empty query string, with results capped at
                // NearestMax.
                var near = pw.Query(On, "", x, z, NearestMax, found, out int nearN);
                foreach (var p in near)
                    rows.Add(new TreeRow { Kind = RowKind.Place, Depth = 1, Cat = p.Cat, Group = pw.Cats[p.Cat].Group, Poi = p });
                if (near.Count == 0) rows.Add(new TreeRow { Kind = RowKind.Note, Depth = 1, Text = L.T("tree.allFoundTicked") });
            }
        }

        // 各层点亮（含分组汇总）

        int[] vis = new int[pw.Cats.Count];
        // vis[i] is the number of found places in category i. It stays 0 for categories that are
        // not Findable, or when nothing is found.
        if (found.Count > 0)
            for (int i = 0; i < pw.Cats.Count; i++)
                if (pw.Cats[i].Findable) vis[i] = pw.VisitedIn(i, found);

        // 找到的地点不再列在层内；找光的层自然消失。
        foreach (var g in Groups(pw))
        {
            var lays = new List<int>();
            for (int i = 0; i < pw.Cats.Count; i++)
                if (pw.Cats[i].Count > 0 && pw.Cats[i].Group == g && pw.Cats[i].Count > vis[i]) lays.Add(i);
            if (lays.Count == 0) continue;
            bool gOpen = OpenGroups.Contains(g);
            int cnt = 0, vsum = 0;
            // The totals sum every category in the group, including dropped layers, so Count minus
            // Visited gives what is left.
            for (int i = 0; i < pw.Cats.Count; i++)
                if (pw.Cats[i].Group == g) { cnt += pw.Cats[i].Count; vsum += vis[i]; }
            rows.Add(new TreeRow { Kind = RowKind.Group, Group = g, Open = gOpen, Count = cnt, Visited = vsum });
            // A collapsed group contributes only its header row.
            if (!gOpen) continue;
            foreach (var i in lays)
            {
                var cat = pw.Cats[i];
                bool lOpen = OpenLayers.Contains(cat.Key);
                rows.Add(new TreeRow { Kind = RowKind.Layer, Depth = 1, Group = g, Cat = i, Count = cat.Count, Visited = vis[i], Open = lOpen, On = On.Contains(i) });
                if (!lOpen) continue;
                // Left holds the total still listable. With left 52 and cap 15, the More row shows
                // 37.
                var more = pw.InLayer(i, x, z, CapOf(cat.Key), found, out int left, ByName);
                foreach (var p in more)
                    rows.Add(new TreeRow { Kind = RowKind.Place, Depth = 2, Cat = i, Group = g, Poi = p });
                if (left > more.Count)
                    rows.Add(new TreeRow { Kind = RowKind.More, Depth = 2, Cat = i, Group = g, Left = left - more.Count });
            }
        }

        // This is the same gate as in search mode, so a hidden or empty found set ends the tree
        // here.
        if (!showFoundSet) return rows;

        // ★ 「已点亮」区：见过的地点（visited）
        rows.Add(new TreeRow { Kind = RowKind.Found, Open = FoundOpen, Count = found.Count, InFound = true });
        if (!FoundOpen) return rows;
        foreach (var g in Groups(pw))
        {
            var lays = new List<int>();
            int groupFound = 0;
            for (int i = 0; i < pw.Cats.Count; i++)
                if (pw.Cats[i].Group == g && vis[i] > 0) { lays.Add(i); groupFound += vis[i]; }
            if (lays.Count == 0) continue;
            bool open = !FoundShutGroups.Contains(g);
            rows.Add(new TreeRow { Kind = RowKind.Group, Depth = 1, Group = g, Open = open, Count = groupFound, InFound = true });
            if (!open) continue;
            foreach (var i in lays)
            {
                var cat = pw.Cats[i];
                bool lOpen = !FoundShutLayers.Contains(cat.Key);
                // Count and Visited are both the found count, because this section lists only
                // found places.
                rows.Add(new TreeRow { Kind = RowKind.Layer, Depth = 2, Group = g, Cat = i, Count = vis[i], Visited = vis[i], Open = lOpen, InFound = true });
                if (!lOpen) continue;
                // This uses the separate FoundCap limits and passes found as the last argument,
                // mirroring the search-mode found query.
                var more = pw.InLayer(i, x, z, FoundCapOf(cat.Key), null, out int left, ByName, found);
                foreach (var p in more)
                    rows.Add(new TreeRow { Kind = RowKind.Place, Depth = 3, Cat = i, Group = g, Poi = p, InFound = true });
                if (left > more.Count)
                    rows.Add(new TreeRow { Kind = RowKind.More, Depth = 3, Cat = i, Group = g, Left = left - more.Count, InFound = true });
            }
        }
        return rows;
    }
}
