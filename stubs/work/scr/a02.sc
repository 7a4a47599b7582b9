.label a02
.message 20 0 °æ•Ê•§°ø°∏•±©`•≠§Ú ≥§Ÿ§À––§≠§ﬁ§∑§Á§¶£°°π
.message 21 1 °æ”…“¿°ø°∏OK£¨Start£°°π
.end