.label a02
.message 20 0 【ユイ】「ケーキを食べに行きましょう！」
.message 21 1 【ユイ】「OK、Start！」
.end