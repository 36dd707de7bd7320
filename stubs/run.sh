#!/usr/bin/env bash
# Starts the game-server stand-in (stubs/GameServerStub), then the management server through its
# headless start (src/Server/Program.cs), with every setting pointing at the stand-in on loopback.
# Files the two share (templates, ban file, AdminCommands files) go to stubs/run-data/.
set -euo pipefail
cd "$(dirname "$0")/.."
data="$PWD/stubs/run-data"
mkdir -p "$data/templates"
cat > "$data/banlist.json" <<'JSON'
{
  "UserEntries": [
    { "UserId": "steam_76561198000000011", "Reason": "cheating" },
    { "UserId": "steam_76561198000000012", "Reason": "griefing" },
    { "UserId": "steam_76561198000000013", "Reason": "spam" }
  ],
  "IPEntries": []
}
JSON

export Management__Port="${Management__Port:-5000}" Management__ApiKey="${Management__ApiKey:-change-me}"
export PalDefender__BaseUrl=http://127.0.0.1:17993 PalDefender__Token=stand-in-token
export PalServer__BaseUrl=http://127.0.0.1:8212 PalServer__AdminPassword=stand-in-admin
export Rcon__Host=127.0.0.1 Rcon__Port=25575 Rcon__Password=stand-in-rcon
export PalTemplateDir="$data/templates" BanListPath="$data/banlist.json"
export AdminCommandsMod__RemoteCommandFile="$data/remote_command.txt"
export AdminCommandsMod__RemoteResultFile="$data/remote_result.txt"
export Announcement__IntervalMinutes=1
export Announcement__Messages__0="欢迎来到服务器，请遵守规则" Announcement__Messages__1="每晚 23 点自动保存"
export Announcement__WelcomeMessage="欢迎 {player} 进入服务器！"

dotnet build stubs/GameServerStub -v q -nologo
dotnet build src/Server -v q -nologo
dotnet stubs/GameServerStub/bin/Debug/net10.0/GameServerStub.dll &
stub=$!
trap 'kill $stub' EXIT
sleep 2
dotnet src/Server/bin/Debug/net10.0/Server.dll
