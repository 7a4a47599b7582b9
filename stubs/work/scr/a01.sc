; a01
.label start
.message 10 0 【ユイ】「おはよう、マスター。」
.message 11 0 【由依】「今天天气也很好呢。」
.message 12 0 【由依】「嗯ー……」
.message 13 end
.goto a02
