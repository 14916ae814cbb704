// KeyShot bitflags that represent extra properties of luxGroups.  
// Keep this in sync with flags defined in LuxInput.h
enum GroupFlags
{
	/// <summary>
	/// Each value is a distinct power of two, so flags can be OR-ed into the single int that
	/// setFlags sends to the native side. Changing a value changes the bit the native side reads.
	/// </summary>
	luxGROUP_NO_COLLAPSE = 1, 							// group should not be collapsed
	luxGROUP_EXPANDED = 2, 								// group should be expanded when shown in scene tree
	luxGROUP_MERGED_GROUP = 4, 							// sub groups are merged into parent
	luxGROUP_MERGED_PARTS = 8, 							// sub parts in a group are merged into parent
	luxGROUP_HAS_ANIMATION = 16, 						// flags that this group or any of its sub groups has animation
	luxGROUP_UPDATE_MODE = 32, 							// group should be updated as one entity
	luxGROUP_UPDATE_TRANSFORM_MODE = 64, 				// groups parts can update locally, but not send transform to other scripts
	luxGROUP_UPDATE_MERGE = 128, 						// the group was merged into one new geometry when update mode was set
	luxGROUP_LOCAL_TRANSFORM_TEXTURE = 256, 			// if textured, the texture coordinates are local to the group
	luxGROUP_KEEP_EMPTY = 512, 							// Keep empty groups (mainly used for child groups)
	/// <summary>
	/// The exporter sets this on layer groups and on updated object groups, so stale content under
	/// them is replaced.
	/// </summary>
	luxGROUP_REMOVE_UNUSED_OBJECTS = 1024,  			// if not all objects are updated, the ones that is not should be removed
	luxGROUP_DELETED = 2048, 							// the element is deleted
	luxGROUP_LOCKED = 4096, 							// if the group is locked
	luxGROUP_PROCESSED = 8192, 							// used in state updates - must be initialized to 0 before used!
	luxGROUP_HIDDEN = 16384,							// if the group is hidden in the tree view (and can be deleted as if empty)
	luxGROUP_REMOVE_UNUSED_GROUPS = 32768,				// if not all sub groups are updated, the ones that is not should be removed
	luxGROUP_BODY = 65536, 								// this group or any of its parents are hidden because of a hidden body
	luxGROUP_SCENE_SET = 131072, 						// a scene set that is move with scene set
	luxGROUP_HAS_CENTER = 262144,  						// This group is the center of something 
	luxGROUP_HIDDEN_SCENE_SET = 524288,					// From LUX 2.1: a scene set that is drawn hidden (overlay)
	/// <summary>
	/// Every group the exporter writes carries this bit, including the root and unchanged object
	/// groups.
	/// </summary>
	luxGROUP_VISIBLE = 1048576							// the group is visible
};
