/*
 * Tests the static map policies that decide what the overlay draws and where. These cover layer
 * flags parsed from and written to a settings string, zone visibility by kind, wheel zoom and
 * anchored pan, projection of zones and regions into normalized or pixel space, and freshness
 * rules for region snapshots and the player's own position. Every policy is a pure function of its
 * arguments and an explicit "now", so each case is built inline with no shared state.
 */
using System.Windows;
using TheIsleOverlay.App;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.Tests;

public sealed class MapPolicyTests
{
    [Fact]
    public void LayersRoundTripThroughTheSetting()
    {
        // A null setting means every layer. Parse accepts mixed case and ';' separators, while
        // Serialize writes lowercase names joined by commas.
        Assert.Equal(MapLayers.All, MapLayerPolicy.Parse(null));
        Assert.Equal(MapLayers.None, MapLayerPolicy.Parse("none"));
        Assert.Equal(MapLayers.Friends | MapLayers.Patrol, MapLayerPolicy.Parse("Patrol; friends"));
        // An unknown bit such as 64 next to All still serializes as "all".
        Assert.Equal("all", MapLayerPolicy.Serialize(MapLayers.All | (MapLayers)64));
        Assert.Equal("friends,patrol", MapLayerPolicy.Serialize(MapLayers.Friends | MapLayers.Patrol));
    }

    [Fact]
    public void ZonesFollowTheirKindLayersAndUnknownKindsAnyZoneLayer()
    {
        var migration = new LauncherMapZone("a", "mass_migration", "", "");
        var salt = new LauncherMapZone("b", "salt", "", "");

        // A mass_migration zone shows only under Migration, while a salt zone falls under
        // Sanctuary.
        Assert.True(MapLayerPolicy.ZoneVisible(migration, MapLayers.Migration));
        Assert.False(MapLayerPolicy.ZoneVisible(migration, MapLayers.Patrol | MapLayers.Names));
        Assert.True(MapLayerPolicy.ZoneVisible(salt, MapLayers.Sanctuary));
        Assert.False(MapLayerPolicy.ZoneVisible(salt, MapLayers.Friends));
    }

    [Fact]
    public void ZoomKeepsTheAnchorAndItsBounds()
    {
        // Ten wheel notches of 120 from zoom 15 stop at 16. A single notch from 1 multiplies the
        // zoom by 1.15.
        Assert.Equal(16, MapZoomPolicy.WheelZoom(15, 120 * 10, true));
        Assert.Equal(1.15, MapZoomPolicy.WheelZoom(1, 120, false), 9);
        // The point under the cursor stays put: (100 - 20) / 2 * 4 from the anchor.
        Assert.Equal(-60, MapZoomPolicy.AnchoredPan(20, 100, 2, 4), 9);
        // NaN is not passed through; the second argument, 3, comes back instead.
        Assert.Equal(3, MapZoomPolicy.Clamp(double.NaN, 3));
    }

    [Fact]
    public void ZoneProjectionPrefersThePolygonThenTheWorldPosition()
    {
        // The polygon's corners span 0.2 to 0.4 on both axes, so its centre is (0.3, 0.3).
        var square = new LauncherMapZone("a", "patrol", "", "", X: 0, Y: 0,
            Polygon: [new MapPoint(0.2, 0.2), new MapPoint(0.4, 0.2), new MapPoint(0.4, 0.4), new MapPoint(0.2, 0.4)]);
        var offMap = new LauncherMapZone("b", "patrol", "", "", X: 700_000, Y: 0, NormalizedX: 0.5, NormalizedY: 0.5);

        var centre = MapZonePolicy.Project(square)!.Value;
        Assert.Equal(0.3, centre.Left, 9);
        Assert.Equal(0.3, centre.Top, 9);
        // Without a polygon, projection falls back to the world position (0, 0), which lands at
        // the map centre (0.5, 0.5).
        Assert.Equal(new MapPoint(0.5, 0.5), MapZonePolicy.Project(square with { Polygon = null! }));
        // A world X of 700,000 is off the map, so the result is null even though normalized
        // coordinates are set. Those coordinates are not used as a fallback.
        Assert.Null(MapZonePolicy.Project(offMap));
        // With these arguments, the label is the last word of the zone's third field.
        Assert.Equal("Ba", MapZonePolicy.Label(new LauncherMapZone("c", "patrol", "Điểm Ba", "Point Three"), 1, false));
        // A radius of 1 on a 360-pixel map is drawn as 3 pixels.
        Assert.Equal(3, MapZonePolicy.RadiusPixels(new LauncherMapZone("d", "salt", "", "", Radius: 1), 360));
    }

    [Fact]
    public void RegionsProjectAsBoxesOrDiscs()
    {
        // The world bounds are X 0–50,000 and Y 0–200,000, and the centre and radius are NaN, so
        // this region can only be drawn as a box.
        var small = new LauncherMapRegion("a", 0, 0, 50_000, 200_000, "low", double.NaN, double.NaN, double.NaN, double.NaN);
        var box = small with { MaxX = 278_000 };
        var disc = box with { CenterX = 0, CenterY = 0, Radius = 100_000 };

        // The narrow region projects to Rect.Empty. Widening MaxX to 278,000 gives a box that
        // starts at X 180 (the canvas middle), is 90 wide and 64.516 high.
        Assert.Equal(Rect.Empty, MapRegionPolicy.Project(small));
        var projected = MapRegionPolicy.Project(box);
        Assert.Equal(180, projected.X, 6);
        Assert.Equal(90, projected.Width, 6);
        Assert.Equal(64.516, projected.Height, 3);
        // The disc uses the box's per-axis scales: 100,000 × 90 / 278,000 = 32.37 across and
        // 100,000 × 64.516 / 200,000 = 32.26 down. That is why it is slightly wider than it is
        // tall.
        var ellipse = MapHeatPolicy.ProjectDisc(disc, 360, 360);
        Assert.Equal(32.37, ellipse.Width / 2, 2);
        Assert.Equal(32.26, ellipse.Height / 2, 2);
        // The "low" level draws at opacity 0.34.
        Assert.Equal(0.34, MapHeatPolicy.Opacity(small));
    }

    [Fact]
    public void RegionSnapshotsExpireAfterTenMinutes()
    {
        var now = DateTimeOffset.UtcNow;
        // A snapshot 9 minutes old renders only while the layer switch is on. An 11-minute-old
        // snapshot is stale, and so is one stamped a minute in the future.
        var regions = new LauncherMapRegions(now.AddMinutes(-9), []);

        Assert.True(MapHeatPolicy.ShouldRender(true, regions, now));
        Assert.False(MapHeatPolicy.ShouldRender(false, regions, now));
        Assert.False(MapRegionPolicy.IsFresh(regions with { GeneratedAt = now.AddMinutes(-11) }, now));
        Assert.False(MapRegionPolicy.IsFresh(regions with { GeneratedAt = now.AddMinutes(1) }, now));
    }

    [Fact]
    public void OwnPositionNeedsALiveRecentFiniteSnapshot()
    {
        var now = DateTimeOffset.UtcNow;
        // A live snapshot 1 s old is fresh. The same snapshot at 3 s old is not, and neither is
        // one whose location has a NaN coordinate.
        var snapshot = new TelemetrySnapshot
        {
            Success = true, PlayerOnline = true, UpdatedAt = now.AddSeconds(-1),
            Player = new PlayerTelemetry { Location = new WorldLocation { X = 1, Y = 2 } },
        };

        Assert.True(MapPositionPolicy.IsFresh(snapshot, now));
        Assert.False(MapPositionPolicy.IsFresh(new TelemetrySnapshot { Success = true, PlayerOnline = true, UpdatedAt = now.AddSeconds(-3), Player = snapshot.Player }, now));
        Assert.False(MapPositionPolicy.IsFresh(new TelemetrySnapshot { Success = true, PlayerOnline = true, UpdatedAt = now, Player = new PlayerTelemetry { Location = new WorldLocation { X = double.NaN } } }, now));
    }
}
