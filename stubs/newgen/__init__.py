# Stand-in for the outside head generator ("watcher"): builds heads from the donor packs in heads/.
