// STAND-IN for the bundled save decoder that SaveGameReader runs with a save folder and a profile
// id. It reads that folder's game.sii (text SII only), and prints one JSON object: the save's
// modification time, size and SHA-256, and the kind of job the player is on.
import { readFileSync, statSync } from "node:fs";
import { createHash } from "node:crypto";
import { basename, join } from "node:path";

const [folder, profileId] = process.argv.slice(2);
const file = join(folder, "game.sii");
const bytes = readFileSync(file);
const text = bytes.toString("utf8");
const out = { schema: 1, source: "ets2_save_readonly", profile_id: profileId };

if (!text.startsWith("SiiNunit")) {
  console.log(JSON.stringify({ ...out, status: "unavailable", reason: "save_not_text" }));
} else {
  // Each unit "kind : id { key: value ... }", keyed by its id.
  const units = new Map();
  for (const m of text.matchAll(/^\s*(\w+)\s*:\s*([\w.]+)\s*\{([^}]*)\}/gm)) {
    const values = Object.fromEntries([...m[3].matchAll(/^\s*(\w+)\s*:\s*(.*?)\s*$/gm)].map(v => [v[1], v[2]]));
    units.set(m[2], { kind: m[1], values });
  }
  const player = [...units.values()].find(u => u.kind === "player");
  const job = player && units.get(player.values.current_job);
  const jobKind = !player ? "unknown"
    : !job ? "none"
    : job.values.company_truck && job.values.company_truck !== "null" ? "quick_job" : "freight_market";
  console.log(JSON.stringify({
    ...out,
    status: "snapshot",
    save: {
      slot: basename(folder),
      game_modified_at: statSync(file).mtime.toISOString(),
      game_size: bytes.length,
      game_sha256: createHash("sha256").update(bytes).digest("hex"),
    },
    job_kind: jobKind,
  }));
}
