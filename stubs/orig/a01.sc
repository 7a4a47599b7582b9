; a01
.label start
.message 10 0 【ユイ】「おはよう、マスター。」
.message 11 0 【ユイ】「今日もいい天気ですね。」
.message 12 0 【ユイ】「んー……」
.message 13 end
.goto a02
