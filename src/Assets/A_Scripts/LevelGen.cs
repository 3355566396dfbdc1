/*
 * Builds a puzzle layout as a 2D grid of SkeletonSpace cells, with rows offset in a hex-like way.
 * First random walls are smoothed by cellular-automaton passes, then short circuit paths are
 * carved into open cells. Open cells are then thinned, and a flood fill from the open cell nearest
 * the centre marks the reachable region Confirmed. GeneratePuzzleSkeletonMatrix runs this pipeline
 * and calls itself again until more than 52.5% of cells are Confirmed or 100 attempts have been
 * made. Count3x3Square drives the smoothing and thinning steps and treats positions outside the
 * grid as walls. SeedSecurity and EditModeSeed work on a separate Hex grid: they visit hexes in
 * shuffled order and use countdowns to space out the Start, Goal and other types they place.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Potential is open floor. CircuitExcluded is a temporary margin that EndCircuitCreation turns
/// back into Potential. Confirmed is set only by FloodFill, and Goal marks the flood-fill origin.
/// </summary>
public enum SkeletonSpace { Wall, Rough, Potential, Confirmed, Circuit, CircuitExcluded, Goal }

public class LevelGen : MonoBehaviour {
	/// <summary>
	/// Multiplies numCircuits on every attempt; with the value 1 the count passed in is left
	/// unchanged.
	/// </summary>
	int circuitNumLevel = 1;

	void Start() {}

	/// <summary>
	/// sanity counts earlier attempts; the first call passes 0, and the log reports sanity+1 as the
	/// number of tries.
	/// </summary>
	public SkeletonSpace[,] GeneratePuzzleSkeletonMatrix(int x, int y, int sanity, int numCircuits) {
		SkeletonSpace[,] skeleton = new SkeletonSpace[x, y];
		for (int i = 0; i < x; i++) {
			for (int j = 0; j < y; j++) {
				skeleton[i, j] = SkeletonSpace.Potential;
			}
		}

		// Fixed at 2, so the cellular-automaton branch always runs; mode 0 would leave every cell
		// Potential.
		int generatorMode = 2;

		if (generatorMode == 0) {
			// Do nothing, fill the body with potential
		} else {
			// walled cellular automata
			for (int i = 0; i < x; i++) {
				for (int j = 0; j < y; j++) {
					// About 40% of cells start as Wall, and the smoothing passes below consolidate
					// them into caves.
					if (UnityEngine.Random.value < 0.4f) {
						skeleton[i, j] = SkeletonSpace.Wall;
					}
				}
			}

			// Each pass reads only its input array and writes a new one, so all cells update at
			// once. The alternate passes also wall off cells with no wall in their 3x3 block,
			// which breaks up wide open areas.
			skeleton = ProcessSkeleton(skeleton, x, y);
			skeleton = ProcessSkeletonAlternate(skeleton, x, y);
			skeleton = ProcessSkeletonAlternate(skeleton, x, y);
			skeleton = ProcessSkeleton(skeleton, x, y);

			// A wall cell stays a wall only if at least 8 of its 9 block cells are walls. A wall
			// with two or more open neighbours becomes Potential, so caves widen by about one
			// cell.
			skeleton = FillCavesByOne(skeleton, x, y);
		}

		// The seed is drawn before circuit creation and restored below. Everything after InitState
		// then depends only on this seed, not on how many random draws the circuits used.
		int randSeed = UnityEngine.Random.Range(0, int.MaxValue);

		int minLength = 5;
		int maxLength = 9;

		numCircuits *= circuitNumLevel;

		// Each call may give up after 500 tries without placing anything, so fewer circuits than
		// requested can appear.
		for (int i = 0; i < numCircuits; i++) {
			CreateCircuit(skeleton, x, y, minLength, maxLength);
		}

		// Must run after all circuits are placed, because the CircuitExcluded margins are what
		// keep each new circuit from touching an earlier one.
		EndCircuitCreation(skeleton, x, y);




		UnityEngine.Random.InitState(randSeed);

		MakeMoreInteresting(skeleton, x, y);

		int goalX = 0;
		int goalY = 0;
		FindCentralNode(skeleton, x, y, out goalX, out goalY);


		FloodFill(skeleton, goalX, goalY, x, y);
		// The goal is set after the fill, so the goal cell is not counted as Confirmed.
		skeleton[goalX, goalY] = SkeletonSpace.Goal;

		float percentFilled = SkeletonPercentageFilled(skeleton, x, y);

		// For example, a 20x20 grid needs at least 211 Confirmed cells, since 0.525 × 400 = 210
		// and the test is strictly greater.
		if (percentFilled > 0.525f) {
			print("Generated puzzle (" + (percentFilled * 100f).ToString("F2") + "% filled) after " + (sanity+1) + " tries");
			return skeleton;
		} else {
			// The 100th attempt (sanity 99) returns its skeleton even if it is under the
			// threshold.
			if (sanity >= 99) {
				print("Puzzlebuilding retried too many times; giving up");
				return skeleton;
			} else {

				skeleton = null;

				// Retries recurse rather than loop, and the numCircuits passed on has already been
				// multiplied by circuitNumLevel.
				return GeneratePuzzleSkeletonMatrix(x, y, sanity+1, numCircuits);
			}
		}
	}

	public float SkeletonPercentageFilled(SkeletonSpace[,] skeleton, int x, int y) {
		int amountFilled = 0;
		for (int i = 0; i < x; i++) {
			for (int j = 0; j < y; j++) {
				if (skeleton[i, j] == SkeletonSpace.Confirmed) {
					amountFilled++;
				}
			}
		}

		// Only Confirmed cells count; Wall, Circuit and Goal cells lower the ratio.
		return ((float)amountFilled) / (x * y);
	}

	public void MakeMoreInteresting(SkeletonSpace[,] skeleton, int x, int y) {
		// Makes (x*y)/9 random picks, for example 44 on a 20x20 grid, and a cell may be picked
		// twice. A picked cell with fewer than 2 walls in its 3x3 block becomes Wall unless it is
		// Circuit. Border cells always count at least 3 walls, so they are never changed.
		for (int i = 0; i < (x*y)/9; i++) {
			int dX = UnityEngine.Random.Range(0, x);
			int dY = UnityEngine.Random.Range(0, y);

			int neighborConfirmed = Count3x3Square(skeleton, dX, dY, x, y);

			if (neighborConfirmed < 2) {
				if (skeleton[dX, dY] != SkeletonSpace.Circuit) {
					skeleton[dX, dY] = SkeletonSpace.Wall;
				}
			}
		}
	}

	/// <summary>
	/// Tries up to 500 random starts for one straight or bent path of minLength to maxLength cells.
	/// Every cell must be in bounds and Potential. On success, the path's surroundings become
	/// CircuitExcluded and the path cells become Circuit.
	/// </summary>
	public void CreateCircuit(SkeletonSpace[,] skeleton, int x, int y, int minLength, int maxLength) {
		int maxNumTries = 500;

		List<int> circuitPathX = new List<int>();
		List<int> circuitPathY = new List<int>();

		bool success = true;

		int pathLength = 0;

		int turnCount = 0;

		while (maxNumTries > 0) {
			maxNumTries--;

			float radius = 1f;

			// circles as a circle
			Vector2 vectorDir = UnityEngine.Random.insideUnitCircle.normalized * radius;

			int startX = UnityEngine.Random.Range(0, x);
			int startY = UnityEngine.Random.Range(0, y);

			int dir = 0;

			float dX = startX - (x/2f);
			float dY = startY - (y/2f);

			// The start's angle from the grid centre picks one of six 60° sectors, and the
			// matching direction points away from the centre. For example, a start directly right
			// of the centre gives angle 0 and dir 0 (+x).
			float angle = Mathf.Atan2(dY, dX)*Mathf.Rad2Deg;
			
				if (angle > -150 && angle <= -90) {
					dir = 2;
				} else if (angle > -90 && angle <= -30) {
					dir = 1;
				} else if (angle > -30 && angle <= 30) {
					dir = 0;
				} else if (angle > 30 && angle <= 90) {
					dir = 5;
				} else if (angle > 90 && angle <= 150) {
					dir = 4;
				} else {
					dir = 3;
				}



			circuitPathX.Clear();
			circuitPathY.Clear();

			success = true;

			pathLength = 0;

			turnCount = 0;

			// At least minLength steps are attempted. After that, each extra step continues with
			// 60% chance, up to maxLength.
			while (((pathLength < minLength) || (UnityEngine.Random.value < 0.6f)) && (pathLength < maxLength)) {
				if (startX >= x || startY >= y || startX < 0 || startY < 0) {
					success = false;
					break;
				} else {
					// Earlier circuits' CircuitExcluded margins fail the attempt here, as do
					// walls.
					if (skeleton[startX, startY] != SkeletonSpace.Potential) {
						// Space is either taken or blocked off
						success = false;
						break;
					} else {
						circuitPathX.Add(startX);
						circuitPathY.Add(startY);
						pathLength++;

						// Directions 0 and 3 move along x; directions 1–2 move to the row below
						// and 4–5 to the row above, with the x shift depending on the new row's
						// parity. For example, dir 1 from (3,2) lands on row 1, which is odd,
						// giving (4,1).
						if (dir == 0) {
							startX += 1;
						} else if (dir == 1) {
							startY--;
							if ((startY % 2) == 1) {
								startX++;
							}
						} else if (dir == 2) {
							startY--;
							if ((startY % 2) == 0) {
								startX--;
							}
						} else if (dir == 3) {
							startX--;
						} else if (dir == 4) {
							startY++;
							if ((startY % 2) == 0) {
								startX--;
							}
						} else {
							startY++;
							if ((startY % 2) == 1) {
								startX++;
							}
						}

						if (startX >= x || startY >= y || startX < 0 || startY < 0) {
							success = false;
							break;
						} else {
							// Short circuits may turn once, rotating dir by ±1 modulo 6. With
							// minLength 5, minLength/2-1 is 1, so the turn is possible once the
							// path has 2 cells.
							if (minLength < 7) {
								if ((UnityEngine.Random.value < 0.5f) && (pathLength > minLength/2 - 1) && turnCount < 1) {
									if (UnityEngine.Random.value < 0.5f) {
										dir++;
										if (dir >= 6) {
											dir = dir-6;
										}
									} else {
										dir--;
										if (dir < 0) {
											dir = 6+dir;
										}
									}
									turnCount++;
								}
							} else {
								if (UnityEngine.Random.value < 0.6f) {
									// Longer circuits may turn a first time after minLength/3
									// cells and a second time after 2*minLength/3.
									if ((pathLength > minLength/3 - 1 && turnCount < 1) || (pathLength > 2*minLength/3 - 1 && turnCount < 2)) {
										if (UnityEngine.Random.value < 0.5f) {
											dir++;
											if (dir >= 6) {
												dir = dir-6;
											}
										} else {
											dir--;
											if (dir < 0) {
												dir = 6+dir;
											}
										}
										turnCount++;
									}
								}
							}
						}
					}
				}
			}

			if (pathLength < minLength) {
				success = false;
			}

			if (success) {
				break;
			}
		}

		if (success) {
			Debug.Log("+ After " + (501 - maxNumTries) + " tries, spawned circuit of length " + pathLength);
			// The margins are written before the Circuit marks; in the other order the margins
			// would overwrite the path itself.
			for (int i = 0; i < pathLength; i++) {
				BlockOffCircuitSpace(skeleton, circuitPathX[i], circuitPathY[i], x, y);
			}
			for (int i = 0; i < pathLength; i++) {
				skeleton[circuitPathX[i], circuitPathY[i]] = SkeletonSpace.Circuit;
			}
		} else {
			Debug.Log("- Failed to spawn circuit after " + (501 - maxNumTries) + " tries");
		}
	}

	/// <summary>
	/// Turns margin cells back into floor, including cells that were Wall before
	/// BlockOffCircuitSpace overwrote them, so they become reachable for the flood fill.
	/// </summary>
	public void EndCircuitCreation(SkeletonSpace[,] skeleton, int x, int y) {
		for (int i = 0; i < x; i++) {
			for (int j = 0; j < y; j++) {
				if (skeleton[i, j] == SkeletonSpace.CircuitExcluded) {
					skeleton[i, j] = SkeletonSpace.Potential;
				}
			}
		}
	}

	/// <summary>
	/// Each cell becomes Wall where the sampled pixel is not pure white. Even rows are shifted half
	/// a cell right, and the texture may be mirrored on either axis at random.
	/// </summary>
	public void CutOutTexture(SkeletonSpace[,] skeleton, int x, int y, Texture2D texture) {
		bool flipX = UnityEngine.Random.value < 0.5f;
		bool flipY = UnityEngine.Random.value < 0.5f;
		for (int i = 0; i < x; i++) {
			for (int j = 0; j < y; j++) {
				float cellX = i;
				if (j%2 == 0) {
					cellX+=0.5f;
				}

				// For example, with x = 10, cell 0 on an even row maps to 0.5 / 10.5 of the
				// texture width.
				float floatX = cellX / (x + 0.5f);
				float floatY = ((float)j) / y;

				int pixelX = (int)(floatX * texture.width);
				int pixelY = (int)(floatY * texture.height);

				if (flipX) {
					pixelX = texture.width - pixelX;
				}
				if (flipY) {
					pixelY = texture.height - pixelY;
				}

				if (texture.GetPixel(pixelX, pixelY) != Color.white) {
					skeleton[i, j] = SkeletonSpace.Wall;
				}
			}
		}	
	}

	/// <summary>
	/// Distance is plain Euclidean in array indices, so the row offset is ignored.
	/// </summary>
	public void PopulateCenter(SkeletonSpace[,] skeleton, int x, int y, float radius) {
		for (int i = 0; i < x; i++) {
			for (int j = 0; j < y; j++) {
				if (GridDist(i, j, x/2, y/2) <= radius) {
					skeleton[i, j] = SkeletonSpace.Potential;
				}
			}
		}
	}

	/// <summary>
	/// Searches square rings of growing radius around (x/2, y/2), scanning each full square row by
	/// row from the bottom-left. It stops at the first Potential cell. If the scan leaves the grid
	/// it falls back to the centre even when that cell is not Potential, in which case FloodFill
	/// marks nothing.
	/// </summary>
	public void FindCentralNode(SkeletonSpace[,] skeleton, int x, int y, out int goalX, out int goalY) {
		goalX = x/2;
		goalY = y/2;

		int iterX = 0;
		int iterY = 0;
		int radius = 0;

		while (skeleton[goalX, goalY] != SkeletonSpace.Potential) {
			iterX++;
			if (iterX > radius) {
				iterY++;
				if (iterY > radius) {
					radius++;
					iterY = -radius;
				}
				iterX = -radius;
			}
			goalX = x/2 + iterX;
			goalY = y/2 + iterY;

			if (goalX < 0 || goalY < 0 || goalX >= x || goalY >= y) {
				goalX = x/2;
				goalY = y/2;
				break;
			}
		}
	}

	/// <summary>
	/// Spreads recursively to the four neighbours (x±1, y±1), turning each Potential cell it
	/// reaches into Confirmed. Any other state stops the spread.
	/// </summary>
	public void FloodFill(SkeletonSpace[,] skeleton, int i, int j, int x, int y) {
		if (skeleton[i, j] != SkeletonSpace.Potential) {
			return;
		}

		skeleton[i, j] = SkeletonSpace.Confirmed;

		if (i > 0) {
			FloodFill(skeleton, i-1, j, x, y);
		}

		if (j > 0) {
			FloodFill(skeleton, i, j-1, x, y);
		}

		if (i < x - 1) {
			FloodFill(skeleton, i+1, j, x, y);
		}

		if (j < y - 1) {
			FloodFill(skeleton, i, j+1, x, y);
		}
	}

	/// <summary>
	/// A cell becomes Wall when its 3x3 block holds 5 or more walls, and Potential otherwise.
	/// Because out-of-bounds positions count as walls, corners (5 outside positions) always become
	/// Wall.
	/// </summary>
	public SkeletonSpace[,] ProcessSkeleton(SkeletonSpace[,] skeleton, int x, int y) {
		SkeletonSpace[,] swap = new SkeletonSpace[x, y];
		Array.Copy(skeleton, swap, skeleton.Length);

		for (int i = 0; i < x; i++) {
			for (int j = 0; j < y; j++) {
				if (Count3x3Square(skeleton, i, j, x, y) >= 5) {
					swap[i, j] = SkeletonSpace.Wall;
				} else {
					swap[i, j] = SkeletonSpace.Potential;
				}
			}
		}

		return swap;
	}

	public SkeletonSpace[,] FillCavesByOne(SkeletonSpace[,] skeleton, int x, int y) {
		SkeletonSpace[,] swap = new SkeletonSpace[x, y];
		Array.Copy(skeleton, swap, skeleton.Length);

		for (int i = 0; i < x; i++) {
			for (int j = 0; j < y; j++) {
				if (Count3x3Square(skeleton, i, j, x, y) >= 8) {
					swap[i, j] = SkeletonSpace.Wall;
				} else {
					swap[i, j] = SkeletonSpace.Potential;
				}
			}
		}

		return swap;	
	}

	/// <summary>
	/// Same as ProcessSkeleton, but a block with no walls at all also becomes Wall.
	/// </summary>
	public SkeletonSpace[,] ProcessSkeletonAlternate(SkeletonSpace[,] skeleton, int x, int y) {
		SkeletonSpace[,] swap = new SkeletonSpace[x, y];
		Array.Copy(skeleton, swap, skeleton.Length);

		for (int i = 0; i < x; i++) {
			for (int j = 0; j < y; j++) {
				int count = Count3x3Square(skeleton, i, j, x, y);
				if (count >= 5 || count <= 0) {
					swap[i, j] = SkeletonSpace.Wall;
				} else {
					swap[i, j] = SkeletonSpace.Potential;
				}
			}
		}

		return swap;
	}

	/// <summary>
	/// Counts Wall cells in the 3x3 block around (i, j), the centre included, giving 0–9. Each
	/// position outside the grid adds one, so an edge cell starts at 3 and a corner at 5.
	/// </summary>
	public int Count3x3Square(SkeletonSpace[,] skeleton, int i, int j, int x, int y) {
		int amountFilled = 0;

		if (i > 0) {
			if (j > 0) {
				if (skeleton[i-1, j-1] == SkeletonSpace.Wall) {
					amountFilled++;
				}
			} else {
				amountFilled++;
			}

			if (skeleton[i-1, j] == SkeletonSpace.Wall) {
				amountFilled++;
			}

			if (j < y - 1) {
				if (skeleton[i-1, j+1] == SkeletonSpace.Wall) {
					amountFilled++;
				}
			} else {
				amountFilled++;
			}
		} else {
			amountFilled += 3;
		}

		if (j > 0) {
			if (skeleton[i, j-1] == SkeletonSpace.Wall) {
				amountFilled++;
			}
		} else {
			amountFilled++;
		}

		if (skeleton[i, j] == SkeletonSpace.Wall) {
			amountFilled++;
		}

		if (j < y - 1) {
			if (skeleton[i, j+1] == SkeletonSpace.Wall) {
				amountFilled++;
			}
		} else {
			amountFilled++;
		}

		if (i < x - 1) {
			if (j > 0) {
				if (skeleton[i+1, j-1] == SkeletonSpace.Wall) {
					amountFilled++;
				}
			} else {
				amountFilled++;
			}

			if (skeleton[i+1, j] == SkeletonSpace.Wall) {
				amountFilled++;
			}

			if (j < y - 1) {
				if (skeleton[i+1, j+1] == SkeletonSpace.Wall) {
					amountFilled++;
				}
			} else {
				amountFilled++;
			}
		} else {
			amountFilled += 3;
		}

		return amountFilled;
	}

	/// <summary>
	/// Marks every in-bounds cell of the 3x3 block as CircuitExcluded, overwriting walls too. Path
	/// cells cannot lie inside an earlier circuit's margin, so this never reaches an earlier
	/// Circuit cell.
	/// </summary>
	public void BlockOffCircuitSpace(SkeletonSpace[,] skeleton, int i, int j, int x, int y) {
		if (i > 0) {
			if (j > 0) {
				skeleton[i-1, j-1] = SkeletonSpace.CircuitExcluded;
			}

			skeleton[i-1, j] = SkeletonSpace.CircuitExcluded;

			if (j < y - 1) {
				skeleton[i-1, j+1] = SkeletonSpace.CircuitExcluded;
			}
		}

		if (j > 0) {
			skeleton[i, j-1] = SkeletonSpace.CircuitExcluded;
		}

		skeleton[i, j] = SkeletonSpace.CircuitExcluded;

		if (j < y - 1) {
			skeleton[i, j+1] = SkeletonSpace.CircuitExcluded;
		}

		if (i < x - 1) {
			if (j > 0) {
				skeleton[i+1, j-1] = SkeletonSpace.CircuitExcluded;
			}

			skeleton[i+1, j] = SkeletonSpace.CircuitExcluded;

			if (j < y - 1) {
				skeleton[i+1, j+1] = SkeletonSpace.CircuitExcluded;
			}
		}
	}

	public float GridDist(int x1, int y1, int x2, int y2) {
		return Vector2.Distance(new Vector2(x1, y1), new Vector2(x2, y2));
	}

	/// <summary>
	/// Countdowns start at 0, so the first eligible hex becomes Start. After a Start is placed the
	/// countdown reads 6, so the next Start can come at the earliest six hexes later in shuffled
	/// order. Waiting longer drives the countdown negative, which shortens the next gap.
	/// </summary>
	public void SeedSecurity(Hex[,] hexes) {

		float slowSpacing = 0f;
		float disableSpacing = 0f;

		int slowMinSpacing = 7;
		int disableMinSpacing = 8;

		List<Hex> shuffledHexes = new List<Hex>();

		foreach (Hex hex in hexes) {
			if (hex != null && hex.type != HexType.None) {
				shuffledHexes.Add(hex);
			}
		}

		Gameplay.Shuffle(shuffledHexes);

		foreach (Hex hex in shuffledHexes) {
			int numStartGoalNeighbors = 0;

			// Only Start and Goal neighbours block placement here; hexes flagged goal are placed
			// regardless of neighbours.
			foreach (Hex n in hex.neighbors) {
				if (n.type == HexType.Goal || n.type == HexType.Start) {
					numStartGoalNeighbors++;
				}
			}
			
			slowSpacing--;
			disableSpacing--;

			if (hex.goal) {
				hex.JumpToType(HexType.Goal);
				Gameplay.master.levelHadGoal = true;
			} else if (slowSpacing <= 0f && numStartGoalNeighbors == 0) {
				slowSpacing += slowMinSpacing;
				hex.JumpToType(HexType.Start);
			} else if (disableSpacing <= 0f && numStartGoalNeighbors == 0) {
				disableSpacing += disableMinSpacing;
				hex.JumpToType(HexType.Goal);
				Gameplay.master.levelHadGoal = true;
			}
		}
	}

	/// <summary>
	/// Extends SeedSecurity: Goal may become Shielded (always with onlyShielded, otherwise a 30%
	/// chance when enabled), and two slower countdowns add Slow and Disabler hexes.
	/// </summary>
	public void EditModeSeed(Hex[,] hexes, bool enableShielded, bool onlyShielded, bool enableSlow, bool enableDisabler) {
		float slowSpacing = 0f;
		float disableSpacing = 0f;
		float slowDynamicRate = 0f;
		float disableDynamicRate = 0f;

		int slowMinSpacing = 7;
		int disableMinSpacing = 8;

		int slowDynamicMinSpacing = 22;
		int disableDynamicMinSpacing = 50;

		float dynamicChance = 0.3f;

		List<Hex> shuffledHexes = new List<Hex>();

		foreach (Hex hex in hexes) {
			if (hex != null && hex.type != HexType.None) {
				shuffledHexes.Add(hex);
			}
		}

		Gameplay.Shuffle(shuffledHexes);

		foreach (Hex hex in shuffledHexes) {
			int numStartGoalNeighbors = 0;
			int numCircuitNeighbors = 0;

			foreach (Hex n in hex.neighbors) {
				// Any neighbour other than Wall, None or Grouped blocks placement, which is
				// broader than in SeedSecurity.
				if (n.type != HexType.Wall && n.type != HexType.None && n.type != HexType.Grouped) {
					numStartGoalNeighbors++;
				}
				if ((n.type == HexType.Grouped)) {
					numCircuitNeighbors++;
				}
			}

			// Exactly two Grouped neighbours also block placement.
			if (numCircuitNeighbors == 2 && numCircuitNeighbors != 0) {
				numStartGoalNeighbors++;
			}
			
			slowSpacing--;
			disableSpacing--;
			slowDynamicRate--;
			disableDynamicRate--;

			if (hex.goal) {
				if (onlyShielded || (enableShielded && UnityEngine.Random.value <= dynamicChance)) {
					hex.JumpToType(HexType.Shielded);
				} else {
					hex.JumpToType(HexType.Goal);
				}
				Gameplay.master.levelHadGoal = true;
			} else if (slowSpacing <= 0f && numStartGoalNeighbors == 0) {
				slowSpacing += slowMinSpacing;
				hex.JumpToType(HexType.Start);
			} else if (disableSpacing <= 0f && numStartGoalNeighbors == 0) {
				disableSpacing += disableMinSpacing;
				if (onlyShielded || (enableShielded && UnityEngine.Random.value <= dynamicChance)) {
					hex.JumpToType(HexType.Shielded);
				} else {
					hex.JumpToType(HexType.Goal);
				}
				Gameplay.master.levelHadGoal = true;
			} else if (enableSlow && slowDynamicRate <= 0f && numStartGoalNeighbors == 0) {
				slowDynamicRate += slowDynamicMinSpacing;
				hex.JumpToType(HexType.Slow);
				// Placement requires no blocking neighbours, so the neighbours turned Slow here
				// are Wall or Grouped hexes.
				foreach (Hex n in hex.neighbors) {
					if (n.type != HexType.None) {
						n.JumpToType(HexType.Slow);
					}
				}
			} else if (enableDisabler && disableDynamicRate <= 0f && numStartGoalNeighbors == 0) {
				disableDynamicRate += disableDynamicMinSpacing;
				hex.JumpToType(HexType.Disabler);
			}
		}
	}
}
