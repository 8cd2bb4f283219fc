// Stand-in for the engine's resource economy: a world resource layer read from the map's
// resource tiles, which gives a cell holding a resource the terrain type of that resource's name,
// harvesters that gather a unit at a time and deliver their load at the nearest own dock, and
// the dock host. Each delivery pays the player the resource's value.
using ZenlaTec.Activities;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Common.Traits
{
	public partial struct ResourceLayerContents
	{
		public readonly string Type;
		public readonly int Density;
		public ResourceLayerContents(string type, int density) { Type = type; Density = density; }
	}

	public partial interface IResourceLayer
	{
		ResourceLayerContents GetResource(CPos cell);
		int GetMaxDensity(string resourceType);
		bool CanAddResource(string resourceType, CPos cell, int amount = 1);
		int AddResource(string resourceType, CPos cell, int amount = 1);
		int RemoveResource(string resourceType, CPos cell, int amount = 1);
		void ClearResources(CPos cell);
		bool IsEmpty { get; }
	}

	/// <summary>Resource types by the index the map's resource tiles use, with their maximum density.</summary>
	public partial class ResourceLayerInfo : TraitInfo
	{
		public readonly Dictionary<string, int> ResourceIndices = new();
		public readonly Dictionary<string, int> MaxDensity = new();
		public override object Create(ActorInitializer init) => new ResourceLayer(init.World, this);
	}

	public partial class ResourceLayer : IResourceLayer
	{
		readonly ResourceLayerInfo info;
		readonly World world;
		readonly Dictionary<CPos, ResourceLayerContents> cells = new();

		public ResourceLayer(World world, ResourceLayerInfo info)
		{
			this.world = world;
			this.info = info;
			foreach (var cell in world.Map.AllCells)
			{
				var tile = world.Map.Resources[cell];
				var type = info.ResourceIndices.FirstOrDefault(r => r.Value == tile.Type).Key;
				if (tile.Type != 0 && type != null)
					Set(cell, new ResourceLayerContents(type, Math.Clamp(tile.Index + 1, 1, GetMaxDensity(type))));
			}
		}

		public ResourceLayerContents GetResource(CPos cell) => cells.GetValueOrDefault(cell);
		public int GetMaxDensity(string resourceType) => info.MaxDensity.GetValueOrDefault(resourceType, 12);
		public bool IsEmpty => cells.Count == 0;

		/// <summary>A cell in the map with no building, empty or holding the same type below its maximum.</summary>
		public bool CanAddResource(string resourceType, CPos cell, int amount = 1)
		{
			if (!world.Map.Contains(cell) ||
				world.ActorMap.GetActorsAt(cell).Any(a => a.Info.HasTraitInfo<BuildingInfo>()))
				return false;
			var c = GetResource(cell);
			return c.Type == null || c.Type == resourceType && c.Density + amount <= GetMaxDensity(resourceType);
		}

		/// <summary>
		/// A fresh cell starts at density 1 and then takes the amount, so adding max - 1 fills it.
		/// Returns the amount added.
		/// </summary>
		public int AddResource(string resourceType, CPos cell, int amount = 1)
		{
			var c = GetResource(cell);
			if (c.Type != null && c.Type != resourceType)
				return 0;
			var start = c.Type == null ? 1 : c.Density;
			var density = Math.Min(GetMaxDensity(resourceType), start + amount);
			Set(cell, new ResourceLayerContents(resourceType, density));
			return density - start;
		}

		public int RemoveResource(string resourceType, CPos cell, int amount = 1)
		{
			var c = GetResource(cell);
			if (c.Type != resourceType)
				return 0;
			var removed = Math.Min(amount, c.Density);
			Set(cell, c.Density - removed <= 0 ? default : new ResourceLayerContents(resourceType, c.Density - removed));
			return removed;
		}

		public void ClearResources(CPos cell) => Set(cell, default);

		void Set(CPos cell, ResourceLayerContents c)
		{
			if (c.Type == null)
				cells.Remove(cell);
			else
				cells[cell] = c;
			world.Map.CustomTerrain[cell] = c.Type;
		}
	}

	public partial class PlayerResourcesInfo
	{
		public readonly Dictionary<string, int> ResourceValues = new();
	}

	/// <summary>Where harvesters unload: the cell at DockOffset from the actor's top-left cell.</summary>
	public partial class DockHostInfo : TraitInfo
	{
		public readonly CVec DockOffset = new(0, 0);
		public override object Create(ActorInitializer init) => new DockHost(init.Self, this);
	}

	public partial class DockHost
	{
		readonly Actor self;
		public readonly DockHostInfo Info;
		public DockHost(Actor self, DockHostInfo info) { this.self = self; Info = info; }
		public WPos DockPosition => self.World.Map.CenterOfCell(self.Location + Info.DockOffset);
	}

	public partial class HarvesterInfo : TraitInfo
	{
		public readonly int Capacity = 6;
		public readonly int BaseHarvestTime = 10;
		public readonly HashSet<string> Resources = new();
		public readonly int SearchRadius = 24;
		public override object Create(ActorInitializer init) => new Harvester(init.Self, this);
	}

	public partial class Harvesting : Activity { }

	/// <summary>
	/// While idle (or harvesting) it gathers from the ordered cell, else the nearest resource, a unit every
	/// BaseHarvestTime ticks until full, then takes the load to the nearest own dock. A Move or Stop order
	/// ends harvesting until the next Harvest order; other orders (repair) only pause it.
	/// </summary>
	public partial class Harvester : IStoresResources, IResolveOrder, ITick
	{
		readonly Actor self;
		public readonly HarvesterInfo Info;
		readonly Dictionary<string, int> contents = new();
		bool active = true;
		CPos? preferred;
		int harvestTicks;

		public Harvester(Actor self, HarvesterInfo info) { this.self = self; Info = info; }
		public IReadOnlyDictionary<string, int> Contents => contents;
		public int ContentsSum => contents.Values.Sum();
		public bool IsEmpty => ContentsSum == 0;
		public bool IsFull => ContentsSum >= Info.Capacity;
		IResourceLayer Layer => self.World.WorldActor.TraitOrDefault<IResourceLayer>();

		void IResolveOrder.ResolveOrder(Actor self, Order order)
		{
			if (order.OrderString == "Harvest")
			{
				active = true;
				preferred = order.Target.Type != TargetType.Invalid ? order.Target.Cell : null;
				self.QueueActivity(new Harvesting());
			}
			else if (order.OrderString is "Move" or "Stop" or "AttackMove")
				active = false;
		}

		bool Accepts(string type) => type != null && (Info.Resources.Count == 0 || Info.Resources.Contains(type));

		Actor NearestDock() => self.World.Actors.Where(a => a.Owner == self.Owner && a.IsInWorld && !a.IsDead && a.TraitOrDefault<DockHost>() != null)
			.OrderBy(a => (a.Location - self.Location).LengthSquared).FirstOrDefault();

		CPos? FindResource()
		{
			var layer = Layer;
			if (preferred is { } p && Accepts(layer.GetResource(p).Type))
				return p;
			var origin = preferred ?? self.Location;
			return self.World.Map.FindTilesInCircle(origin, Info.SearchRadius).Where(c => Accepts(layer.GetResource(c).Type))
				.Select(c => (CPos?)c).FirstOrDefault();
		}

		/// <summary>One step along a path to the cell; false when no path is open now.</summary>
		bool StepTo(CPos cell)
		{
			var mobile = self.Trait<Mobile>();
			var path = mobile.PathFinder.FindPathToTargetCell(self, new[] { self.Location }, cell, BlockedByActor.Stationary);
			if (path.Count < 2 || !mobile.CanEnterCell(path[^2], null, BlockedByActor.Stationary))
				return false;
			mobile.StepToward(path[^2]);
			return true;
		}

		void ITick.Tick(Actor self)
		{
			if (!active || Layer == null || !(self.IsIdle || self.CurrentActivity is Harvesting))
				return;
			var resource = IsFull ? null : FindResource();
			if (resource == null && IsEmpty)
			{
				var dock = NearestDock();
				if (dock != null && self.World.Map.CellContaining(dock.Trait<DockHost>().DockPosition) == self.Location)
					StepTo(self.Trait<Mobile>().NearestMoveableCell(self.Location + new CVec(1, 1)));
				return;
			}

			if (resource == null)
			{
				Deliver();
				return;
			}

			if (self.Location != resource.Value)
			{
				harvestTicks = 0;
				StepTo(resource.Value);
				return;
			}

			if (++harvestTicks < Info.BaseHarvestTime)
				return;
			harvestTicks = 0;
			var type = Layer.GetResource(self.Location).Type;
			if (Layer.RemoveResource(type, self.Location) == 0)
				return;
			contents[type] = contents.GetValueOrDefault(type) + 1;
			foreach (var n in self.TraitsImplementing<INotifyHarvestAction>().ToArray())
				n.Harvested(self, type);
		}

		void Deliver()
		{
			var dock = NearestDock();
			if (dock == null)
				return;
			var cell = self.World.Map.CellContaining(dock.Trait<DockHost>().DockPosition);
			if (self.Location != cell)
			{
				StepTo(cell);
				return;
			}

			var resources = self.Owner.PlayerActor.Trait<PlayerResources>();
			var values = self.Owner.PlayerActor.Info.TraitInfo<PlayerResourcesInfo>().ResourceValues;
			foreach (var (type, count) in contents.ToArray())
			{
				var value = count * values.GetValueOrDefault(type);
				resources.GiveCash(value);
				self.World.Log($"DELIVERED {count} {type} by {self} at {dock}: {value}");
				foreach (var n in dock.TraitsImplementing<INotifyResourceAccepted>().ToArray())
					n.OnResourceAccepted(dock, dock, type, count, value);
				foreach (var n in self.TraitsImplementing<INotifyResourceAccepted>().ToArray())
					n.OnResourceAccepted(self, dock, type, count, value);
			}

			contents.Clear();
		}
	}
}

namespace ZenlaTec.Traits
{
	public partial interface IStoresResources
	{
		IReadOnlyDictionary<string, int> Contents { get; }
		int ContentsSum { get; }
	}
}
